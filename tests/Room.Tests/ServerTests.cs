using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Room.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task Start_BothPortsAnswerWithTheLobby()
        {
            using Client udp = new Client();
            // A client that has not joined is told the player count, then 100, which is the player
            // limit Join_AFullServer fills.
            var lobby = udp.Expect(SendMessageType.ListenerUpdate);
            Assert.Equal(Server.Players.Count, lobby.ReadInt32());
            Assert.Equal(100, lobby.ReadInt32());

            using ClientWebSocket web = new ClientWebSocket();
            await web.ConnectAsync(new Uri($"ws://127.0.0.1:{Server.NON_WEB_PORT}/"), CancellationToken.None);
            byte[] message = new byte[64];
            Task<WebSocketReceiveResult> receive = web.ReceiveAsync(message, CancellationToken.None);
            // Steps the engine between short waits, as Client.Read does, for up to 200 tries.
            for (int tries = 0; tries < 200 && !receive.IsCompleted; tries++)
            {
                Client.Step(0);
                await Task.WhenAny(receive, Task.Delay(10));
            }
            // The message is a type byte and two ints, 9 bytes, with the limit at offset 5.
            Assert.Equal(9, (await receive).Count);
            Assert.Equal((byte)SendMessageType.ListenerUpdate, message[0]);
            Assert.Equal(100, BitConverter.ToInt32(message, 5));
        }

        [Fact]
        public void Lobby_ListenersAreToldAsPlayersJoinAndLeave()
        {
            // Players left behind by earlier tests are gone after 61 seconds, so the count read
            // next holds.
            Client.Step(61);
            using Client listener = new Client();
            int players = listener.Expect(SendMessageType.ListenerUpdate).ReadInt32();
            Client player = new Client();
            player.Join("Lobby");
            Assert.Equal(players + 1, listener.Expect(SendMessageType.ListenerUpdate).ReadInt32());
            player.Dispose();
            // The player leaves the count only after 61 seconds.
            Client.Step(61);
            Assert.Equal(players, listener.Expect(SendMessageType.ListenerUpdate).ReadInt32());
        }

        [Fact]
        public void Join_AnswersWithTheWorldAndTellsThePlayersIn()
        {
            using Client ann = new Client(), bob = new Client();
            ann.Join("Ann");
            ann.Send(ReceiveMessageType.CreateBuilding, ann.ID, 0, 1f, 2f, 0f);
            ann.Send(ReceiveMessageType.CreateClan, ann.ID, "Anns");
            // Waiting for the clan makes sure it exists before Bob's world is written.
            ann.Expect(SendMessageType.CreateClan, ann.ID);

            WorldInfo world = bob.Join("Bob");
            PlayerInfo annInfo = world.Players.Single(p => p.ID == ann.ID);
            Assert.Equal("Ann", annInfo.Name);
            Assert.Equal(1f, annInfo.Buildings.Single().X);
            Assert.NotEmpty(world.Environment);
            Assert.Equal(World_.World.Mobs.Count, world.Mobs.Count);
            Assert.Equal(World_.World.Statues.Count, world.Statues.Count);
            Assert.InRange(world.Time, 0, 719);
            Assert.Contains(world.Clans, c => c.Name == "Anns" && c.OwnerID == ann.ID);

            // Ann is told of Bob, and his name follows 8 bytes.
            var created = ann.Expect(SendMessageType.UserCreate, bob.ID);
            created.ReadBytes(8);
            Assert.Equal("Bob", Client.ReadText(created));
        }

        [Fact]
        public void Join_TheSameAccountTakesOverItsOldPlayer()
        {
            using Client first = new Client(), second = new Client();
            first.Join("Cid", 7001);
            int oldID = first.ID;
            WorldInfo world = second.Join("Cid", 7001);
            // The replaced client is told DisconnectPlayer, and the old ID is gone from the world
            // and from Server.Players.
            Assert.Equal((byte)GlobalMessageType.DisconnectPlayer, first.Expect(SendMessageType.GlobalMessage).ReadByte());
            Assert.DoesNotContain(world.Players, p => p.ID == oldID);
            Assert.False(Server.Players.ContainsKey(oldID));
        }

        [Fact]
        public void Join_AFullServerAnswersMaxPlayers()
        {
            Client.Step(61);
            using Client late = new Client();
            int players = late.Expect(SendMessageType.ListenerUpdate).ReadInt32();
            List<Client> crowd = new List<Client>();
            try
            {
                // Fills the server from the current count up to its limit of 100.
                for (int i = players; i < 100; i++)
                {
                    crowd.Add(new Client());
                    crowd[^1].Join("Crowd");
                }
                // The account must be a long, because Send writes an int as only 4 bytes.
                late.Send(ReceiveMessageType.Join, 7002L, "Late", 0);
                Assert.Equal((byte)GlobalMessageType.MaxPlayers, late.Expect(SendMessageType.GlobalMessage).ReadByte());
            }
            finally
            {
                // Frees the crowd and waits out the 61 seconds so later tests don't find the
                // server full.
                crowd.ForEach(c => c.Dispose());
                Client.Step(61);
            }
        }

        [Fact]
        public void Reconnect_WithinTheMinuteTakesThePlayerBack_AfterItThePlayerIsGone()
        {
            using Client watcher = new Client();
            watcher.Join("Watcher");
            Client dan = new Client();
            dan.Join("Dan");
            dan.Dispose();
            // 30 seconds after leaving, a Reconnect with the old ID still gets the world back,
            // without the joiner's ID that a Join answer has.
            Client.Step(30);
            using (Client back = new Client())
            {
                back.Send(ReceiveMessageType.Reconnect, dan.ID);
                WorldInfo world = Client.ReadWorld(back.Expect(SendMessageType.Reconnect), false);
                Assert.Contains(world.Players, p => p.ID == dan.ID);
            }
            // Past the minute the player is gone for good: watchers are told, and a Reconnect gets
            // SuccessAccount.
            Client.Step(61);
            watcher.Expect(SendMessageType.PlayerDisconnect, dan.ID);

            using Client late = new Client();
            late.Send(ReceiveMessageType.Reconnect, dan.ID);
            Assert.Equal((byte)GlobalMessageType.SuccessAccount, late.Expect(SendMessageType.GlobalMessage).ReadByte());
        }

        [Fact]
        public void Ping_IsAnswered()
        {
            using Client client = new Client();
            client.Send(ReceiveMessageType.GetPing);
            client.Expect(SendMessageType.GetPing);
        }

        [Fact]
        public void Movement_AnswersWithThePlayersAndMobsWithinReach()
        {
            Client.Step(21);
            using Client mover = new Client(), near = new Client(), mate = new Client(), far = new Client();
            WorldInfo world = mover.Join("Mover");
            near.Join("Near");
            mate.Join("Mate");
            far.Join("Far");
            mover.Send(ReceiveMessageType.CreateClan, mover.ID, "Movers");
            var clan = mover.Expect(SendMessageType.CreateClan, mover.ID);
            Client.ReadText(clan);
            // The owner takes Mate into his clan without a request.
            mover.Send(ReceiveMessageType.AcceptClan, mate.ID, clan.ReadInt32());
            near.Move(-500, -500);
            mate.Move(-800, -800);
            far.Move(-500, -800);
            // Far moving Near is ignored, so Near stays at (-500, -500).
            far.Send(ReceiveMessageType.MovePlayer, near.ID, 0f, 0f, 0f, 0f, 0f);

            mover.Move(-505, -500);
            var moves = Client.ReadMoves(mover.Expect(SendMessageType.ObjectsMove));
            // Far is about 300 away and left out, while Mate, about 421 away, comes back because
            // he is in Mover's clan.
            Assert.Equal(new[] { near.ID, mate.ID }, moves.players.Keys.OrderBy(id => id));
            Assert.Equal(-500f, moves.players[near.ID].x);

            near.Send(ReceiveMessageType.NoMovePlayer, near.ID);
            Assert.Equal(new[] { mover.ID }, Client.ReadMoves(near.Expect(SendMessageType.ObjectsMove)).players.Keys);
            // A NoMovePlayer that Far sends with Near's ID brings Near no answer.
            far.Send(ReceiveMessageType.NoMovePlayer, near.ID);
            Assert.False(near.Got(SendMessageType.ObjectsMove));

            Thing mob = world.Mobs.First();
            mover.Move(mob.X, mob.Y);
            Assert.Contains(mob.ID, Client.ReadMoves(mover.Expect(SendMessageType.ObjectsMove)).mobs.Keys);
        }
    }
}
