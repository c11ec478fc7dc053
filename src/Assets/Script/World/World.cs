/*
 * Static world state: int-keyed registries of mobs, environment objects and statues, the starting
 * population, and random placement. Init asks Server to spawn 15 of each environment template, 5
 * of each mob template and one of each statue. With the current tables that makes 45, 10 and 1.
 */
using System.Collections.Generic;
using Room.World_.Environment_;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_
{
    public static class World
    {
        private const int EnvironmentCount = 15, MobCount = 5;
        private const float Size = 100f;
        public static Dictionary<int, Mob> Mobs { get; } = new Dictionary<int, Mob>();
        public static Dictionary<int, Environment> Environment { get; } = new Dictionary<int, Environment>();
        public static Dictionary<int, Statue> Statues { get; } = new Dictionary<int, Statue>();

        public static void Init()
        {
            foreach (Environment environment in NetworkResources.Environment)
            {
                for (int i = 0; i < EnvironmentCount; i++)
                {
                    Server.SpawnEnvironment(environment);
                }
            }
            foreach (Mob mob in NetworkResources.Mobs)
            {
                for (int i = 0; i < MobCount; i++)
                {
                    Server.SpawnMob(mob);
                }
            }
            foreach (Statue statue in NetworkResources.Statues)
            {
                Server.SpawnStatue(statue);
            }
        }

        public static void GenerateBullet(int resourceID, float x, float y, float rotation, int ownerID, ObjectType ownerType)
        {
            // Only forwards to Server.SendCreateBullet; nothing is stored here.
            Server.SendCreateBullet(resourceID, x, y, rotation, ownerID, ownerType);
        }

        public static Vector2 RandomPosition()
        {
            // Each coordinate is drawn from -100 to 100, giving a 200-by-200 square centred on the
            // origin. Character.Init and WorldObject.Init both use this.
            return new Vector2(Random.Range(-Size, Size), Random.Range(-Size, Size));
        }
    }
}
