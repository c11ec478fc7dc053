/*
 * Base class for mobs, environment objects and statues, each of which passes itself as T. The ID
 * counter is static per T, so mob, environment and statue IDs each start at 1 and can repeat
 * across kinds. Init assigns the ID, places the object at random, activates it, then hands it to
 * callback as T.
 */
using System;
using UnityEngine;

namespace Room.World_
{
    public class WorldObject<T> : MonoBehaviour where T : WorldObject<T>
    {
        private static int lastID;
        public int ID { get; private set; }
        public int ResourceID;
        public Transform Transform => transform;

        public void Init(Action<T> callback)
        {
            ID = ++lastID;
            Transform.position = World.RandomPosition();
            gameObject.SetActive(true);
            callback((T)this);
        }
    }
}
