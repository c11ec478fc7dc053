/*
 * Static tables of object templates and limits, built the first time the class is used. Each
 * template is a new, inactive GameObject that is given one component and the stats passed in.
 * World.Init and Mob.OnDead hand these templates to the Server spawn methods. In every array here,
 * each entry's ResourceID equals its index, and Mob.OnDead relies on this when it looks up its own
 * template by ResourceID.
 */
using Room.World_;
using Room.World_.Building_;
using Room.World_.Environment_;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room
{
    public static class NetworkResources
    {
        /// <summary>
        /// Health per skin, indexed by skinID in the Player constructor.
        /// </summary>
        public static readonly int[] SkinHealths = { 100, 150, 200 };
        /// <summary>
        /// Two limits. Player sizes BuildingsCounts to this array's length, and the Buildings below
        /// use only BuildingID 0 and 1.
        /// </summary>
        public static readonly int[] BuildingsMaxCounts = { 30, 1 };

        public static readonly Environment[] Environment =
        {
            CreateEnvironment(0, "Tree", 150, new LootItem(ItemType.Wood, 5)),
            CreateEnvironment(1, "Stone", 300, new LootItem(ItemType.Stone, 5)),
            CreateEnvironment(2, "Bush", 50, new LootItem(ItemType.Berry, 3))
        };

        public static readonly Mob[] Mobs =
        {
            CreateMob(0, "Rabbit", 40, 2, 3f, 10f, new LootItem(ItemType.Meat, 1)),
            CreateMob(1, "Wolf", 120, 10, 4f, 20f, new LootItem(ItemType.Meat, 2), new LootItem(ItemType.Leather, 1))
        };

        public static readonly Statue[] Statues =
        {
            CreateStatue(0, "Statue", 30f)
        };

        public static readonly Building[] Buildings =
        {
            CreateBuilding(0, "Wall", 0, 200, new LootItem(ItemType.Wood, 3)),
            CreateBuilding(1, "Door", 0, 150, new LootItem(ItemType.Wood, 2)),
            CreateBuilding(2, "Totem", 1, 400, new LootItem(ItemType.Stone, 4))
        };

        private static Environment CreateEnvironment(int resourceID, string name, int health, params LootItem[] loot)
        {
            Environment environment = Prefab<Environment>(name);
            environment.ResourceID = resourceID;
            environment.Health = health;
            environment.Loot = loot;
            return environment;
        }

        private static Mob CreateMob(int resourceID, string name, int health, int damage, float speed, float respawnTime, params LootItem[] loot)
        {
            Mob mob = Prefab<Mob>(name);
            // Mob.Update sets velocity through Mob.Rigidbody, which looks this component up.
            mob.gameObject.AddComponent<Rigidbody2D>();
            mob.ResourceID = resourceID;
            // A mob starts at full health: the Wolf gets Health and MaxHealth of 120.
            mob.Health = mob.MaxHealth = health;
            mob.Damage = damage;
            mob.Speed = speed;
            mob.RespawnTime = respawnTime;
            mob.Loot = loot;
            return mob;
        }

        private static Statue CreateStatue(int resourceID, string name, float respawnTime)
        {
            Statue statue = Prefab<Statue>(name);
            statue.ResourceID = resourceID;
            statue.RespawnTime = respawnTime;
            return statue;
        }

        private static Building CreateBuilding(int resourceID, string name, int buildingID, int health, params LootItem[] loot)
        {
            Building building = Prefab<Building>(name);
            building.ResourceID = resourceID;
            building.BuildingID = buildingID;
            building.Health = health;
            building.Loot = loot;
            return building;
        }

        private static T Prefab<T>(string name) where T : Component, new()
        {
            GameObject prefab = new GameObject(name);
            // The object starts inactive; WorldObject.Init and Building.Init are what call
            // SetActive(true).
            prefab.SetActive(false);
            return prefab.AddComponent<T>();
        }
    }
}
