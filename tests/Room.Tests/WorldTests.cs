/*
 * Checks what a Join snapshot of the shared world holds, and how mobs, environment objects and
 * buildings take damage, drop loot and come back. The tests also check that the public static
 * Server calls reach the clients. Tests step the shared engine clock to make timed spawns happen,
 * and because that world persists across tests, they assert lower bounds and pick targets from
 * whatever the snapshot holds.
 */
using System.Linq;
using Room.World_;
using Room.World_.Mobs_;
using UnityEngine;
using Xunit;

namespace Room.Tests
{
    public class WorldTests
    {
        [Fact]
        public void World_IsFilledAtStart_MobsAndStatuesAfterTheirRespawnTime()
        {
            // Advancing the shared clock first makes mobs and statues, which appear only after
            // their respawn time, present in the snapshot.
            Client.Step(31);
            using Client explorer = new Client();
            WorldInfo world = explorer.Join("Explorer");
            for (int resourceID = 0; resourceID < NetworkResources.Environment.Length; resourceID++)
            {
                Assert.True(world.Environment.Count(e => e.ResourceID == resourceID) >= 15);
            }
            for (int resourceID = 0; resourceID < NetworkResources.Mobs.Length; resourceID++)
            {
                Assert.True(world.Mobs.Count(m => m.ResourceID == resourceID) >= 5);
            }
            Assert.NotEmpty(world.Statues);
        }

        [Fact]
        public void Bullets_ReachEveryPlayer()
        {
            using Client shooter = new Client(), other = new Client();
            shooter.Join("Shooter");
            other.Join("Other");
            // The first int, 3, is the bullet's ID and Expect's filter; the relay repeats x, y and
            // angle, then adds the shooter's ID and an ObjectType.Player byte, and the shooter
            // gets it too.
            shooter.Send(ReceiveMessageType.CreateBullet, 3, 1f, 2f, 45f, shooter.ID);
            foreach (Client client in new[] { shooter, other })
            {
                var bullet = client.Expect(SendMessageType.Bullet, 3);
                Assert.Equal(new[] { 1f, 2f, 45f }, new[] { bullet.ReadSingle(), bullet.ReadSingle(), bullet.ReadSingle() });
                Assert.Equal(shooter.ID, bullet.ReadInt32());
                Assert.Equal((byte)ObjectType.Player, bullet.ReadByte());
            }
        }

        /// <summary>
        /// The caller owns and must dispose the returned client, which is moved 5 units right of
        /// the first mob of kind 1.
        /// </summary>
        private static (Client hunter, Thing mob) Hunt(string name)
        {
            Client.Step(21);
            Client hunter = new Client();
            Thing mob = hunter.Join(name).Mobs.First(m => m.ResourceID == 1);
            hunter.Move(mob.X + 5, mob.Y);
            hunter.Expect(SendMessageType.ObjectsMove);
            return (hunter, mob);
        }

        [Fact]
        public void MobDamage_KeepsHealthInBounds_KnocksBack_AtZeroDropsLootAndComesBack()
        {
            var (hunter, mob) = Hunt("Hunter");
            using (hunter)
            {
                Mob prefab = NetworkResources.Mobs[mob.ResourceID];
                // Damage of -50 from a gone player must not lift health above MaxHealth.
                hunter.Send(ReceiveMessageType.MobDamage, mob.ID, -50, mob.X - 1, mob.Y, 0f, Client.GoneID());
                var hit = hunter.Expect(SendMessageType.MobDamage, mob.ID);
                Assert.Equal(prefab.MaxHealth, hit.ReadInt32());
                // A hit of 30 from one unit left of the mob with knockback 2 leaves MaxHealth - 30
                // and pushes the mob to mob.X + 2, checked to three decimals in the next
                // ObjectsMove.
                hunter.Send(ReceiveMessageType.MobDamage, mob.ID, 30, mob.X - 1, mob.Y, 2f, hunter.ID);
                hit = hunter.Expect(SendMessageType.MobDamage, mob.ID);
                Assert.Equal(prefab.MaxHealth - 30, hit.ReadInt32());
                hunter.Move(mob.X + 5, mob.Y);
                Assert.Equal(mob.X + 2, Client.ReadMoves(hunter.Expect(SendMessageType.ObjectsMove)).mobs[mob.ID].x, 3);

                hunter.Send(ReceiveMessageType.MobDamage, mob.ID, 1000, mob.X, mob.Y, 2f, hunter.ID);
                hit = hunter.Expect(SendMessageType.MobDamage, mob.ID);
                // Health stops at 0; after 16 skipped bytes come the loot count, then the first
                // entry's type byte and count.
                Assert.Equal(0, hit.ReadInt32());
                hit.ReadBytes(16);
                Assert.Equal(prefab.Loot.Length, hit.ReadInt32());
                Assert.Equal((byte)prefab.Loot[0].Type, hit.ReadByte());
                Assert.Equal(prefab.Loot[0].Count, hit.ReadInt32());
                using (Client other = new Client())
                {
                    Assert.DoesNotContain(other.Join("Other").Mobs, m => m.ID == mob.ID);
                }

                // One second short of RespawnTime brings no Spawn; two more seconds pass it, and
                // the same kind spawns.
                Client.Step(prefab.RespawnTime - 1);
                Assert.False(hunter.Got(SendMessageType.Spawn));
                Client.Step(2);
                Assert.Equal(mob.ResourceID, Client.ReadThing(hunter.Expect(SendMessageType.Spawn)).ResourceID);
            }
        }

        [Fact]
        public void Mob_FightsBackUntilItsTargetIsDead()
        {
            var (hunter, mob) = Hunt("Prey");
            using (hunter)
            {
                // A hit of 1 makes the mob bite back: stepping 0.5 s a try, a PlayerDamage arrives
                // with skin 0 health minus the mob's Damage and, 12 bytes on, attacker -1.
                hunter.Send(ReceiveMessageType.MobDamage, mob.ID, 1, mob.X, mob.Y, 0f, hunter.ID);
                var bite = hunter.Expect(SendMessageType.PlayerDamage, hunter.ID, 0.5f);
                Assert.Equal(NetworkResources.SkinHealths[0] - NetworkResources.Mobs[mob.ResourceID].Damage, bite.ReadInt32());
                bite.ReadBytes(12);
                Assert.Equal(-1, bite.ReadInt32());
                hunter.Expect(SendMessageType.MobAnimation, mob.ID);

                hunter.Send(ReceiveMessageType.PlayerDamage, hunter.ID, 1000, 0f, 0f, 0f, -1);
                hunter.Expect(SendMessageType.PlayerDamage, hunter.ID);
                Client.Step(0);
                hunter.Send(ReceiveMessageType.PlayerRespawn, hunter.ID);
                // Moving away first gives the mob's current place; standing there through two
                // 2-second steps must bring no PlayerDamage, so the mob has dropped its dead
                // target.
                hunter.Move(mob.X + 5, mob.Y);
                Vector2 place = Client.ReadMoves(hunter.Expect(SendMessageType.ObjectsMove)).mobs[mob.ID];
                hunter.Move(place.x, place.y);
                Client.Step(2);
                Client.Step(2);
                Assert.False(hunter.Got(SendMessageType.PlayerDamage));
            }
        }

        [Fact]
        public void EnvironmentDamage_AtZeroDropsLootAndANewOneGrows()
        {
            using Client cutter = new Client();
            Thing tree = cutter.Join("Cutter").Environment.First();
            cutter.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, 10, tree.X, tree.Y, cutter.ID);
            var hit = cutter.Expect(SendMessageType.EnviromentDamage, tree.ID);
            // The relay gives the health left right after the tree's ID: 10 below the snapshot's
            // value.
            Assert.Equal(tree.Health - 10, hit.ReadInt32());

            cutter.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, 100000, tree.X, tree.Y, cutter.ID);
            hit = cutter.Expect(SendMessageType.EnviromentDamage, tree.ID);
            hit.ReadBytes(16);
            LootItem loot = NetworkResources.Environment[tree.ResourceID].Loot[0];
            // Past 16 bytes, the loot list holds one entry, the kind's first loot; an EnvSpawn of
            // that kind follows without stepping, and a new snapshot lists only the new object.
            Assert.Equal(new[] { 1, (int)loot.Type, loot.Count }, new[] { hit.ReadInt32(), hit.ReadByte(), hit.ReadInt32() });
            Thing grown = Client.ReadThing(cutter.Expect(SendMessageType.EnvSpawn));
            Assert.Equal(tree.ResourceID, grown.ResourceID);
            using Client other = new Client();
            WorldInfo world = other.Join("Other");
            Assert.DoesNotContain(world.Environment, e => e.ID == tree.ID);
            Assert.Contains(world.Environment, e => e.ID == grown.ID);
        }

        [Fact]
        public void ServersOwnCalls_ReachThePlayers()
        {
            Client.Step(31);
            using Client player = new Client(), other = new Client();
            WorldInfo world = player.Join("Player");
            other.Join("Other");
            Thing mob = world.Mobs.First(), tree = world.Environment.First(), statue = world.Statues.First();
            player.Send(ReceiveMessageType.CreateBuilding, player.ID, 0, 1f, 1f, 0f);
            var built = other.Expect(SendMessageType.CreateBuilding, player.ID);
            built.ReadBytes(16);
            int buildingID = built.ReadInt32();
            Vector2 pos = new Vector2(4, 5);

            int gone = Client.GoneID();
            Server.SendMobDamage(mob.ID, 5, pos, 1f, gone);
            var message = other.Expect(SendMessageType.MobDamage, mob.ID);
            // The relay gives health, x, y, knockback and attacker ID, compared as floats:
            // mob.Health - 5, 4, 5, 1 and the gone player's ID.
            Assert.Equal(new[] { mob.Health - 5, 4f, 5f, 1f, gone }, new float[] { message.ReadInt32(), message.ReadSingle(), message.ReadSingle(), message.ReadSingle(), message.ReadInt32() });

            Server.SendEnvironmentDamage(tree.ID, 100000, pos, player.ID);
            message = other.Expect(SendMessageType.EnviromentDamage, tree.ID);
            // After 12 skipped bytes the relay holds the attacker's ID and a loot count of 1, and
            // the object regrows as an EnvSpawn of its kind.
            message.ReadBytes(12);
            Assert.Equal(new[] { player.ID, 1 }, new[] { message.ReadInt32(), message.ReadInt32() });
            Assert.Equal(tree.ResourceID, Client.ReadThing(other.Expect(SendMessageType.EnvSpawn)).ResourceID);

            Server.SendBuildingDamage(player.ID, buildingID, 5, pos, other.ID);
            message = other.Expect(SendMessageType.BuildDamage, player.ID);
            // The relay, filtered on the owner's ID, gives the building's ID and its health,
            // Buildings[0].Health - 5.
            Assert.Equal(new[] { buildingID, NetworkResources.Buildings[0].Health - 5 }, new[] { message.ReadInt32(), message.ReadInt32() });

            // SendPlayerDamage takes no attacker, and its relay carries -1 where the attacker ID
            // goes.
            Server.SendPlayerDamage(other.ID, 5, pos, 1f);
            message = player.Expect(SendMessageType.PlayerDamage, other.ID);
            Assert.Equal(NetworkResources.SkinHealths[0] - 5, message.ReadInt32());
            message.ReadBytes(12);
            Assert.Equal(-1, message.ReadInt32());

            Server.SendMobAnimation(mob.ID, 3);
            Assert.Equal(3, other.Expect(SendMessageType.MobAnimation, mob.ID).ReadInt32());
            Server.SendMobRPC(mob.ID, 2, new byte[] { 9, 8, 7 }, 2);
            message = other.Expect(SendMessageType.MobRPC, mob.ID);
            // The reader takes two ints, both 2, then the first two of the three payload bytes.
            Assert.Equal(new[] { 2, 2, 9, 8 }, new[] { message.ReadInt32(), message.ReadInt32(), message.ReadByte(), message.ReadByte() });
            Server.SendStatueChangeTarget(statue.ID, player.ID);
            Assert.Equal(player.ID, other.Expect(SendMessageType.StatueActive, statue.ID).ReadInt32());
            Server.SendDestroyStatue(statue.ID);
            other.Expect(SendMessageType.StatueDestroy, statue.ID);
            Server.SendCreateBullet(6, 1f, 2f, 3f, player.ID, ObjectType.Player);
            other.Expect(SendMessageType.Bullet, 6);

            // The environment object spawns at once as an EnvSpawn of kind 2, while the mob and
            // the statue are looked for only after stepping the statue's respawn time.
            Server.SpawnEnvironment(NetworkResources.Environment[2]);
            Assert.Equal(2, Client.ReadThing(other.Expect(SendMessageType.EnvSpawn)).ResourceID);
            Server.SpawnMob(NetworkResources.Mobs[0]);
            Server.SpawnStatue(NetworkResources.Statues[0]);
            Client.Step(NetworkResources.Statues[0].RespawnTime);
            Assert.Equal(0, Client.ReadThing(other.Expect(SendMessageType.Spawn)).ResourceID);
            other.Expect(SendMessageType.StatueSpawn);
        }
    }
}
