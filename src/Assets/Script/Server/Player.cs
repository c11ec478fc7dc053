/*
 * A player's record: a unique ID from a static counter that starts at 1, the host and connection
 * it is reached on, account data, clan, move and ping counters, and building counts. The
 * constructor also builds the player's body, a GameObject with a Rigidbody2D and a Character. Send
 * goes through Server.Send with the current host and connection, and ChangeConnection can replace
 * these.
 */
using System;
using System.Collections.Generic;
using Room.World_;
using Room.World_.Building_;
using UnityEngine;

namespace Room
{
    public class Player
    {
        private static int lastID;
        public int ID { get; }
        public int Host { get; private set; }
        public int Connection { get; private set; }
        public long AccountID { get; }
        public string Nickname { get; }
        public int SkinID { get; }
        public int Rating;
        public Character Character { get; }
        public Dictionary<int, Building> Buildings { get; } = new Dictionary<int, Building>();
        public int[] BuildingsCounts { get; } = new int[NetworkResources.BuildingsMaxCounts.Length];
        /// <summary>
        /// This is the same array object as NetworkResources.BuildingsMaxCounts, not a copy, so
        /// writing to it through any player changes the limits of every player.
        /// </summary>
        public int[] BuildingsMaxCounts { get; } = NetworkResources.BuildingsMaxCounts;
        public Clan Clan;
        public bool disconnected;
        public bool HasConnection;
        public int MovesCount;
        public int AllPing;
        public DateTime lastMoveTime = DateTime.Now;

        public Player(int connection, int host, long accountID, string name, int skinID)
        {
            ID = ++lastID;
            Connection = connection;
            Host = host;
            AccountID = accountID;
            Nickname = name;
            SkinID = skinID;
            GameObject character = new GameObject(name);
            character.AddComponent<Rigidbody2D>();
            Character = character.AddComponent<Character>();
            // skinID indexes SkinHealths: 0 gives 100 and 2 gives 200. A value outside 0..2 throws
            // IndexOutOfRangeException, and by then the GameObject has already been made.
            Character.Init(this, NetworkResources.SkinHealths[skinID]);
        }

        public void Send(int channel, byte[] buffer, int count)
        {
            Server.Send(buffer, count, Host, Connection, channel);
        }

        public void ChangeConnection(int host, int connection)
        {
            Host = host;
            Connection = connection;
            // Clearing the flag here, with the new endpoint set, makes later Send calls go to the
            // new connection.
            disconnected = false;
        }
    }
}
