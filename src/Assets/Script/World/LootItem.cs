/*
 * Item kinds stored as bytes, and a loot entry that pairs a kind with a count, as used in
 * NetworkResources.
 */
namespace Room.World_
{
    public enum ItemType : byte
    {
        Wood,
        Stone,
        Berry,
        Meat,
        Leather
    }

    public struct LootItem
    {
        public ItemType Type;
        public int Count;

        public LootItem(ItemType type, int count)
        {
            Type = type;
            Count = count;
        }
    }
}
