/*
 * Holds a clan: an ID from a static counter that starts at 1, a name, an owner and a members list.
 * The constructor also points the owner's Clan field at the new clan.
 */
using System.Collections.Generic;

namespace Room
{
    public class Clan
    {
        private static int lastID;
        public int ID { get; }
        public string Name { get; }
        public Player Owner { get; }
        public List<Player> Members { get; } = new List<Player>();

        public Clan(string name, Player owner)
        {
            ID = ++lastID;
            Name = name;
            Owner = owner;
            owner.Clan = this;
        }
    }
}
