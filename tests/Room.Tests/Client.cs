/*
 * Each Client drives the one game server that every test shares. The static constructor creates
 * that server, and each Client is a connected UDP socket. Send packs a type byte and values, while
 * Expect and Got step the engine clock, drain the socket into an inbox and take matching messages
 * out, leaving the rest for later calls. The static readers turn replies into the records below,
 * skipping fields no test checks. Because the server, the clock and the account counter are
 * shared, tests run one at a time and each test's steps advance time for the tests after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Room.World_;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Room.Tests
{
    public sealed record Thing(int ID, int ResourceID, float X, float Y, int Health);
    public sealed record PlayerInfo(int ID, string Name, int Health, int Rating, float X, float Y, int ToolID, byte[] Abilities, List<Thing> Buildings);
    public sealed record ClanInfo(int ID, string Name, int OwnerID, List<int> Members);

    public sealed class WorldInfo
    {
        public int ID;
        public List<PlayerInfo> Players = new List<PlayerInfo>();
        /// <summary>
        /// The initializer belongs to Statues only; Environment and Mobs stay null until ReadWorld
        /// assigns them.
        /// </summary>
        public List<Thing> Environment, Mobs, Statues = new List<Thing>();
        public int Time;
        public List<ClanInfo> Clans = new List<ClanInfo>();
    }

    // A game client on 127.0.0.1 for the tests: it speaks the byte layouts of Server.cs over UDP, and steps the
    // engine's clock (one server for the whole run, started as the host starts it) while it waits for answers.
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// A Join without an account takes the next value of this counter, 1001 first.
        /// </summary>
        private static long lastAccount = 1000;
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly List<byte[]> inbox = new List<byte[]>();
        public int ID { get; private set; }

        static Client()
        {
            Host.Program.Load();
            // A zero step makes the engine call the server behaviour's Start before any client
            // sends to it.
            Engine.Step(0);
        }

        public Client()
        {
            // Connect on a datagram socket only fixes the peer, so the one-byte datagram after it
            // is the first thing the server gets from this client.
            socket.Connect(IPAddress.Loopback, Server.NON_PORT);
            socket.Send(new byte[] { 117 });
        }

        public static void Step(float seconds)
        {
            Engine.Step(seconds);
        }

        public void Send(ReceiveMessageType type, params object[] values)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)type);
            foreach (object value in values)
            {
                // Ints, longs and floats go out as BinaryWriter's little-endian bytes, byte arrays
                // raw with no length, and strings as an int byte count plus UTF-8 bytes; any other
                // type, such as a double, adds nothing. Send(Join, 1001L, "Ann", 0) makes 1 + 8 +
                // 4 + 3 + 4 = 20 bytes.
                switch (value)
                {
                    case int number: writer.Write(number); break;
                    case long number: writer.Write(number); break;
                    case float number: writer.Write(number); break;
                    case byte number: writer.Write(number); break;
                    case byte[] bytes: writer.Write(bytes); break;
                    case string text:
                        writer.Write(Encoding.UTF8.GetByteCount(text));
                        writer.Write(Encoding.UTF8.GetBytes(text));
                        break;
                }
            }
            socket.Send(stream.ToArray());
        }

        public WorldInfo Join(string name, long accountID = 0, int skinID = 0)
        {
            // Only a zero accountID advances lastAccount; the reply is taken with no ID filter, so
            // the reader starts at the new player's own ID.
            Send(ReceiveMessageType.Join, accountID == 0 ? ++lastAccount : accountID, name, skinID);
            WorldInfo world = ReadWorld(Expect(SendMessageType.Join), true);
            ID = world.ID;
            return world;
        }

        // The ID of a player who is gone: the same account joined again and took it over.
        public static int GoneID()
        {
            using Client left = new Client(), back = new Client();
            int id = left.Join("Left").ID;
            // Passing lastAccount reuses the account that left just joined with, since an explicit
            // account does not advance the counter; both sockets are disposed as the method
            // returns.
            back.Join("Back", lastAccount);
            return id;
        }

        public void Move(float x, float y)
        {
            Send(ReceiveMessageType.MovePlayer, ID, x, y, 0f, 0f, 0f);
        }

        // The first message of that type (whose first int is id, when given: the reader starts after it),
        // stepping `seconds` a try while none has come.
        public BinaryReader Expect(SendMessageType type, int? id = null, float seconds = 0)
        {
            // Each try steps the engine and then waits at least 10 ms in Read, so with seconds 0 a
            // missing message fails after about a second of wall time and no engine time.
            for (int tries = 0; tries < 100; tries++)
            {
                Read(seconds);
                // Other types or IDs stay queued; with id 4 the bytes [type, 4, 0, 0, 0, ...]
                // match and the reader starts at offset 5.
                byte[] message = inbox.Find(m => m[0] == (byte)type && (id == null || BitConverter.ToInt32(m, 1) == id));
                if (message == null) continue;
                inbox.Remove(message);
                int start = id == null ? 1 : 5;
                return new BinaryReader(new MemoryStream(message, start, message.Length - start));
            }
            throw new XunitException($"no {type} came");
        }

        // Whether a message of that type came (all of them are taken).
        public bool Got(SendMessageType type)
        {
            Read(0);
            return inbox.RemoveAll(m => m[0] == (byte)type) > 0;
        }

        private void Read(float seconds)
        {
            // Stepping first lets the server handle datagrams sent since the last step and send
            // its answers before the socket is read.
            Engine.Step(seconds);
            byte[] data = new byte[65535];
            // Poll waits up to 10000 microseconds, so the loop ends after 10 ms with nothing to
            // read; the range copies each datagram out of the reused buffer.
            while (socket.Poll(10000, SelectMode.SelectRead))
            {
                inbox.Add(data[..socket.Receive(data)]);
            }
        }

        public void Dispose()
        {
            socket.Send(Array.Empty<byte>());
            // One frame after the empty datagram lets the server handle it before the socket is
            // closed.
            Engine.Step(0);
            socket.Dispose();
        }

        public static string ReadText(BinaryReader reader)
        {
            // This reads the layout that Send writes for strings: an int byte count, then that
            // many UTF-8 bytes.
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        // An environment object or a mob, as Join, Reconnect, Spawn and EnvSpawn write it.
        public static Thing ReadThing(BinaryReader reader)
        {
            // Layout of 24 bytes: ID, resource ID, a skipped float, x, y, another skipped float,
            // then health.
            int id = reader.ReadInt32(), resourceID = reader.ReadInt32();
            reader.ReadSingle();
            float x = reader.ReadSingle(), y = reader.ReadSingle();
            reader.ReadSingle();
            return new Thing(id, resourceID, x, y, reader.ReadInt32());
        }

        public static WorldInfo ReadWorld(BinaryReader reader, bool join)
        {
            WorldInfo world = new WorldInfo();
            // Only a Join reply starts with the receiving player's ID and has 8 more bytes after
            // the player list, which are skipped.
            if (join) world.ID = reader.ReadInt32();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                int id = reader.ReadInt32();
                reader.ReadInt64();
                string name = ReadText(reader);
                int health = reader.ReadInt32();
                reader.ReadInt32();
                int rating = reader.ReadInt32();
                float x = reader.ReadSingle(), y = reader.ReadSingle();
                int toolID = reader.ReadInt32();
                byte[] abilities = reader.ReadBytes(CharacterAbilities.DataSize);
                List<Thing> buildings = new List<Thing>();
                for (int building = reader.ReadInt32(); building > 0; building--)
                {
                    // Building entries put health before the position and end with a skipped
                    // float; arguments are evaluated left to right, so x is read before y.
                    int buildingID = reader.ReadInt32(), resourceID = reader.ReadInt32(), buildingHealth = reader.ReadInt32();
                    buildings.Add(new Thing(buildingID, resourceID, reader.ReadSingle(), reader.ReadSingle(), buildingHealth));
                    reader.ReadSingle();
                }
                world.Players.Add(new PlayerInfo(id, name, health, rating, x, y, toolID, abilities, buildings));
            }
            if (join) reader.ReadBytes(8);
            world.Environment = ReadThings(reader);
            world.Mobs = ReadThings(reader);
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                world.Statues.Add(new Thing(reader.ReadInt32(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(), 0));
            }
            world.Time = reader.ReadInt32();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                int id = reader.ReadInt32();
                string name = ReadText(reader);
                int ownerID = reader.ReadInt32();
                List<int> members = new List<int>();
                for (int member = reader.ReadInt32(); member > 0; member--)
                {
                    members.Add(reader.ReadInt32());
                }
                world.Clans.Add(new ClanInfo(id, name, ownerID, members));
            }
            return world;
        }

        private static List<Thing> ReadThings(BinaryReader reader)
        {
            List<Thing> things = new List<Thing>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                things.Add(ReadThing(reader));
            }
            return things;
        }

        // ObjectsMove: the players, then the mobs, by ID with their places.
        public static (Dictionary<int, Vector2> players, Dictionary<int, Vector2> mobs) ReadMoves(BinaryReader reader)
        {
            return (ReadPlaces(reader), ReadPlaces(reader));
        }

        private static Dictionary<int, Vector2> ReadPlaces(BinaryReader reader)
        {
            Dictionary<int, Vector2> places = new Dictionary<int, Vector2>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                places[reader.ReadInt32()] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Each entry is 24 bytes: ID, x, y and 12 skipped bytes; a repeated ID keeps its
                // last place.
                reader.ReadBytes(12);
            }
            return places;
        }
    }
}
