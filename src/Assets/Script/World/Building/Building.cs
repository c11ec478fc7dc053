/*
 * A placed structure that carries its template fields plus an ID, an owner and a pose, all set
 * only by Init. Init takes the ID from a counter shared by all Buildings that starts at 1, then
 * places the building, turns it rotation degrees about z, records the owner and activates it.
 */
using UnityEngine;

namespace Room.World_.Building_
{
    public class Building : MonoBehaviour
    {
        private static int lastID;
        public int ID { get; private set; }
        public int ResourceID;
        public int BuildingID;
        public int Health;
        public LootItem[] Loot;
        public Player Owner { get; private set; }
        public Transform Transform => transform;

        public void Init(Vector2 pos, float rotation, Player owner)
        {
            ID = ++lastID;
            Transform.position = pos;
            Transform.eulerAngles = new Vector3(0, 0, rotation);
            Owner = owner;
            gameObject.SetActive(true);
        }
    }
}
