/*
 * Checks which player messages the shared server relays and which it refuses when they concern a
 * player other than the sender. A refusal shows only as a missing relay, found with Got, or as
 * unchanged state in a later client's Join snapshot.
 */
using System.Linq;
using Room.World_;
using Room.World_.Building_;
using Xunit;

namespace Room.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void Relays_ReachThePlayers_ToolAndAbilitiesAreKept()
        {
            using Client ada = new Client(), ben = new Client(), cal = new Client();
            ada.Join("Ada");
            ben.Join("Ben");
            ada.Send(ReceiveMessageType.PlayerAnimation, ada.ID, (byte)4);
            Assert.Equal(4, ben.Expect(SendMessageType.PlayerAnimation, ada.ID).ReadByte());
            ada.Send(ReceiveMessageType.MobAnimation, 77, 2);
            Assert.Equal(2, ben.Expect(SendMessageType.MobAnimation, 77).ReadInt32());
            ada.Send(ReceiveMessageType.ChatMessage, ada.ID, "hello, everyone");
            Assert.Equal("hello, everyone", Client.ReadText(ben.Expect(SendMessageType.ChatMessage, ada.ID)));
            ada.Send(ReceiveMessageType.AddExperience, ben.ID, 2.5f);
            Assert.Equal(2.5f, ben.Expect(SendMessageType.AddExperience).ReadSingle());
            // AddExperience aimed at ben's ID reaches only him; ada, the sender, gets none.
            Assert.False(ada.Got(SendMessageType.AddExperience));

            byte[] abilities = Enumerable.Range(1, CharacterAbilities.DataSize).Select(i => (byte)i).ToArray();
            ada.Send(ReceiveMessageType.PlayerTool, ada.ID, 7);
            Assert.Equal(7, ben.Expect(SendMessageType.PlayerTool, ada.ID).ReadInt32());
            ada.Send(ReceiveMessageType.ChangeAbilitys, ada.ID, abilities);
            Assert.Equal(abilities, ben.Expect(SendMessageType.ChangeAbilitys, ada.ID).ReadBytes(CharacterAbilities.DataSize));
            // Ben's changes to ada's tool and abilities are sent but must not stick: Cal's
            // snapshot still holds 7 and the bytes 1 to DataSize.
            ben.Send(ReceiveMessageType.PlayerTool, ada.ID, 9);
            ben.Send(ReceiveMessageType.ChangeAbilitys, ada.ID, new byte[CharacterAbilities.DataSize]);
            PlayerInfo adaInfo = cal.Join("Cal").Players.Single(p => p.ID == ada.ID);
            Assert.Equal(7, adaInfo.ToolID);
            Assert.Equal(abilities, adaInfo.Abilities);
        }

        [Fact]
        public void PlayerHealth_DamageDeathRatingHealAndRespawn()
        {
            using Client ann = new Client(), bob = new Client(), cid = new Client(), dee = new Client();
            ann.Join("Ann", skinID: 1);
            bob.Join("Bob");
            cid.Join("Cid");
            ann.Send(ReceiveMessageType.PlayerHeal, ann.ID, 10);
            Assert.Equal(NetworkResources.SkinHealths[1] + 10, bob.Expect(SendMessageType.PlayerHeal, ann.ID).ReadInt32());
            bob.Send(ReceiveMessageType.PlayerHeal, ann.ID, 10);
            // Bob's heal for Ann must be ignored: from base + 10 a hit of 60 leaves base - 50,
            // whereas an accepted heal would leave base - 40.
            bob.Send(ReceiveMessageType.PlayerDamage, ann.ID, 60, 0f, 0f, 0f, bob.ID);
            Assert.Equal(NetworkResources.SkinHealths[1] - 50, cid.Expect(SendMessageType.PlayerDamage, ann.ID).ReadInt32());

            ann.Send(ReceiveMessageType.PlayerDamage, cid.ID, 1000, 0f, 0f, 0f, ann.ID);
            bob.Send(ReceiveMessageType.PlayerDamage, ann.ID, 1000, 0f, 0f, 0f, bob.ID);
            Assert.True(cid.Expect(SendMessageType.PlayerDamage, ann.ID).ReadInt32() <= 0);
            // Drains any PlayerDamage still queued for cid, so the Got below sees only what
            // follows.
            cid.Got(SendMessageType.PlayerDamage);
            // Bob cannot respawn Ann, and a dead player takes no more damage, so the hit of 5 must
            // not be relayed.
            bob.Send(ReceiveMessageType.PlayerRespawn, ann.ID);
            bob.Send(ReceiveMessageType.PlayerDamage, ann.ID, 5, 0f, 0f, 0f, bob.ID);
            Assert.False(cid.Got(SendMessageType.PlayerDamage));

            ann.Send(ReceiveMessageType.PlayerRespawn, ann.ID);
            var place = bob.Expect(SendMessageType.PlayerRespawn, ann.ID);
            float x = place.ReadSingle(), y = place.ReadSingle();
            WorldInfo world = dee.Join("Dee");
            PlayerInfo annInfo = world.Players.Single(p => p.ID == ann.ID);
            // After her own respawn Ann is back at full skin health, at the announced place, with
            // rating 0, while Bob's kill gave him rating 1.
            Assert.Equal((NetworkResources.SkinHealths[1], x, y, 0), (annInfo.Health, annInfo.X, annInfo.Y, annInfo.Rating));
            Assert.Equal(1, world.Players.Single(p => p.ID == bob.ID).Rating);
        }

        [Fact]
        public void Buildings_WithinTheKindsLimit_AtZeroTheCountIsFreed()
        {
            using Client owner = new Client(), other = new Client();
            owner.Join("Builder");
            other.Join("Other");
            // Other's building for the owner is refused; had it been relayed, Expect would return
            // it first and the 1, 1, 0 values would fail the assert.
            other.Send(ReceiveMessageType.CreateBuilding, owner.ID, 2, 1f, 1f, 0f);
            owner.Send(ReceiveMessageType.CreateBuilding, owner.ID, 2, 5f, 6f, 90f);
            var built = other.Expect(SendMessageType.CreateBuilding, owner.ID);
            Assert.Equal((2, 5f, 6f, 90f), (built.ReadInt32(), built.ReadSingle(), built.ReadSingle(), built.ReadSingle()));
            int totem = built.ReadInt32();
            // A second building of kind 2 is refused while the first stands, and kind
            // Buildings.Length, one past the last, is refused as well.
            owner.Send(ReceiveMessageType.CreateBuilding, owner.ID, 2, 7f, 6f, 0f);
            Assert.False(other.Got(SendMessageType.CreateBuilding));
            owner.Send(ReceiveMessageType.CreateBuilding, owner.ID, NetworkResources.Buildings.Length, 7f, 6f, 0f);
            Assert.False(other.Got(SendMessageType.CreateBuilding));

            Building prefab = NetworkResources.Buildings[2];
            // Any player may damage the building; the relay gives its ID and the health left, the
            // prefab's health minus 100.
            other.Send(ReceiveMessageType.BuildingDamage, owner.ID, totem, 100, 0f, 0f, other.ID);
            var hit = other.Expect(SendMessageType.BuildDamage, owner.ID);
            Assert.Equal((totem, prefab.Health - 100), (hit.ReadInt32(), hit.ReadInt32()));
            other.Send(ReceiveMessageType.BuildingDamage, owner.ID, totem, 1000, 0f, 0f, other.ID);
            hit = other.Expect(SendMessageType.BuildDamage, owner.ID);
            // At zero health the 20 bytes ahead of the loot list are skipped; the list holds one
            // entry, the prefab's first loot type and count, and afterwards kind 2 may be built
            // again.
            hit.ReadBytes(20);
            Assert.Equal((1, (byte)prefab.Loot[0].Type, prefab.Loot[0].Count), (hit.ReadInt32(), hit.ReadByte(), hit.ReadInt32()));
            owner.Send(ReceiveMessageType.CreateBuilding, owner.ID, 2, 7f, 6f, 0f);
            other.Expect(SendMessageType.CreateBuilding, owner.ID);
        }

        [Fact]
        public void Clans_CreateAskAcceptLeaveDestroy_AndGoWithTheirOwner()
        {
            using Client owner = new Client(), asker = new Client(), other = new Client();
            owner.Join("Owl");
            asker.Join("Asker");
            other.Join("Other");
            // Other cannot create a clan for the owner, so the first CreateClan with the owner's
            // ID must carry "Owls", with the new clan's ID after the name.
            other.Send(ReceiveMessageType.CreateClan, owner.ID, "Fake");
            owner.Send(ReceiveMessageType.CreateClan, owner.ID, "Owls");
            var created = other.Expect(SendMessageType.CreateClan, owner.ID);
            Assert.Equal("Owls", Client.ReadText(created));
            int clanID = created.ReadInt32();

            asker.Send(ReceiveMessageType.JoinClan, asker.ID, clanID);
            owner.Expect(SendMessageType.JoinClan, asker.ID);
            // Neither another player asking on the asker's behalf nor the asker accepting himself
            // is relayed; only the owner's accept is, and a second accept of a member is not.
            other.Send(ReceiveMessageType.JoinClan, asker.ID, clanID);
            asker.Send(ReceiveMessageType.AcceptClan, asker.ID, clanID);
            Assert.False(other.Got(SendMessageType.JoinClan));
            Assert.False(owner.Got(SendMessageType.JoinClan) || other.Got(SendMessageType.AcceptClan));
            owner.Send(ReceiveMessageType.AcceptClan, asker.ID, clanID);
            Assert.Equal(clanID, other.Expect(SendMessageType.AcceptClan, asker.ID).ReadInt32());
            owner.Send(ReceiveMessageType.AcceptClan, asker.ID, clanID);
            Assert.False(other.Got(SendMessageType.AcceptClan));
            // Other can neither remove the asker nor destroy the clan: a fresh snapshot shows the
            // clan with the asker as its only listed member.
            other.Send(ReceiveMessageType.LeaveClan, asker.ID);
            other.Send(ReceiveMessageType.DestroyClan, clanID);
            using (Client viewer = new Client())
            {
                Assert.Equal(new[] { asker.ID }, viewer.Join("Viewer").Clans.Single(c => c.ID == clanID).Members);
            }
            asker.Send(ReceiveMessageType.LeaveClan, asker.ID);
            other.Expect(SendMessageType.LeaveClan, asker.ID);
            owner.Send(ReceiveMessageType.DestroyClan, clanID);
            other.Expect(SendMessageType.DestroyClan, clanID);

            // Founder is disposed by hand so its socket is closed before the 61-second step; then
            // neither the destroyed Owls clan nor Gone may appear.
            Client founder = new Client();
            founder.Join("Founder");
            founder.Send(ReceiveMessageType.CreateClan, founder.ID, "Gone");
            other.Expect(SendMessageType.CreateClan, founder.ID);
            founder.Dispose();
            Client.Step(61);
            using Client late = new Client();
            Assert.DoesNotContain(late.Join("Late").Clans, c => c.ID == clanID || c.Name == "Gone");
        }
    }
}
