/*
 * Byte-sized object kinds; World.GenerateBullet takes one as the bullet owner's kind.
 */
namespace Room.World_
{
    public enum ObjectType : byte
    {
        Player
    }
}
