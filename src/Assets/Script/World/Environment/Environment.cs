/*
 * A world object with hit points and a loot list; WorldObject supplies its ID and placement.
 */
namespace Room.World_.Environment_
{
    public class Environment : WorldObject<Environment>
    {
        public int Health;
        public LootItem[] Loot;
    }
}
