/*
 * A world object with only a respawn delay, set in NetworkResources.
 */
namespace Room.World_
{
    public class Statue : WorldObject<Statue>
    {
        public float RespawnTime;
    }
}
