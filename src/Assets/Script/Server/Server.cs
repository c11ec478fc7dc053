/*
 * Runs a game server on Unity's low-level NetworkTransport. Start opens a UDP host and a WebSocket
 * host that share one topology, and Update drains every pending network event each frame, passing
 * data messages to ExecuteRequest by their first byte. A connection begins as a listener that only
 * gets player counts; Join turns it into a Player, binds it in PlayerConnections and sends it a
 * full world snapshot, and a disconnect starts a 60-second grace period that Reconnect can cancel.
 * All state lives in static collections, and outgoing messages are packed field after field with
 * BitConverter into one shared sendBuffer, so each builder must send before the next one writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Room.World_;
using Room.World_.Building_;
using Room.World_.Environment_;
using Room.World_.Mobs_;
using UnityEngine;
using UnityEngine.Networking;

namespace Room
{
    /// <summary>
    /// Every member is static apart from Start, Update and DisconnectCoroutine, so other scripts
    /// reach the server state through the class itself rather than through a reference to the
    /// component.
    /// </summary>
    public class Server : MonoBehaviour
    {
        /// <summary>
        /// Set once in Start. The join and reconnect snapshots send the whole seconds elapsed since
        /// then, taken modulo 720.
        /// </summary>
        public static DateTime StartTime;
        /// <summary>
        /// Assigned in Start. Static code such as the Join and Reconnect handlers uses it to call
        /// StopCoroutine, which needs a MonoBehaviour instance.
        /// </summary>
        public static Server Instance { get; private set; }
        /// <summary>
        /// Host IDs returned by AddHost and AddWebsocketHost. A connection ID alone does not
        /// identify a peer, so lookups compare the host and connection as a pair or combine them
        /// with IntIntToLong.
        /// </summary>
        public static int Host { get; private set; }
        public static int WebHost { get; private set; }

        public const int NON_PORT = 8567, NON_WEB_PORT = 8568;
        /// <summary>
        /// Order matters here. The three channels are added to the config before the topology and
        /// hosts are built from it. IsInitilized is set only after both hosts exist and World.Init
        /// has run, because Update returns at once until then. Setting the current culture to
        /// invariant makes number formatting independent of the machine's locale.
        /// </summary>
        private void Start()
        {
            Instance = this;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            NetworkTransport.Init(new GlobalConfig());
            ConnectionConfig ConnectionConfig = new ConnectionConfig();
            // Sends on the two fragmented channels are cut into fragments of at most 900 bytes.
            // The join and reconnect snapshots can be many kilobytes, so they go out on
            // ReliableFragmentedChannel.
            ConnectionConfig.FragmentSize = 900;
            // The channel IDs are kept in static properties for the send calls. Reliable carries
            // single events. UnreliableFragmented carries the frequent ObjectsMove replies, where
            // a lost update is superseded by the next one.
            ReliableChannel = ConnectionConfig.AddChannel(QosType.Reliable);
            ReliableFragmentedChannel = ConnectionConfig.AddChannel(QosType.ReliableFragmented);
            UnReliableFragmentedChannel = ConnectionConfig.AddChannel(QosType.UnreliableFragmented);
            ConnectionConfig.WebSocketReceiveBufferMaxSize = 45000;
            ConnectionConfig.UdpSocketReceiveBufferMaxSize = 45000;
            // TLS settings are applied only when all three files are present in the working
            // directory. If any one of them is missing, the hosts start without certificates.
            if (File.Exists("certificate.crt")&& File.Exists("ca_bundle.crt")&& File.Exists("private.key"))
            {
                ConnectionConfig.SSLCertFilePath = "certificate.crt";
                ConnectionConfig.SSLCAFilePath = "ca_bundle.crt";
                ConnectionConfig.SSLPrivateKeyFilePath = "private.key";
            }
            // One topology, allowing up to 1000 connections, is shared by both hosts. Because of
            // this, a channel ID means the same channel on UDP and WebSocket connections.
            HostTopology defaultTopology = new HostTopology(ConnectionConfig, 1000);

            Host = NetworkTransport.AddHost(defaultTopology, NON_PORT, "0.0.0.0");
            WebHost = NetworkTransport.AddWebsocketHost(defaultTopology, NON_WEB_PORT, "0.0.0.0");
            StartTime = DateTime.Now;
            World.Init();
            IsInitilized = true;
        }

        /// <summary>
        /// Receive is called in a loop until it reports Nothing, so every queued event is handled
        /// in the same frame rather than one per frame. Each call overwrites the static buffer, and
        /// ExecuteRequest reads its fields directly from that buffer. A message must therefore be
        /// fully handled before the loop receives the next one.
        /// </summary>
        private void Update()
        {
            if (!IsInitilized) return;
            var networkEvent = NetworkEventType.Nothing;
            do
            {
                networkEvent = NetworkTransport.Receive(out var recHost, out var connection, out var channel, buffer, buffer.Length, out var bufferSize, out byte error);
                switch (networkEvent)
                {
                    case NetworkEventType.DataEvent:
                        // Byte 0 is the message type. Data whose first byte is 117 is dropped
                        // without further handling. MovePlayer and NoMovePlayer arrive constantly,
                        // so they are processed without logging; every other type is logged by
                        // name first.
                        if (buffer[0].Equals((byte)117)) break;
                        if (!buffer[0].Equals((byte)ReceiveMessageType.MovePlayer) && !buffer[0].Equals((byte)ReceiveMessageType.NoMovePlayer)) Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");
                        // ExecuteRequest gets only the type and the sender's host and connection.
                        // It reads the payload from the static buffer.
                        ExecuteRequest((ReceiveMessageType)buffer[0], recHost, connection);
                        break;
                    // A new connection is kept only as a listener until it sends Join. It is sent
                    // the 9-byte ListenerUpdate at once: the type byte, the current player count,
                    // then MaxPlayerCount, each as a 4-byte int.
                    case NetworkEventType.ConnectEvent:
                        Debug.Log("Listener Connected");
                        Listeners.Add(new Listener(recHost, connection));
                        int index = 0;
                        sendBuffer[index++] = (byte)SendMessageType.ListenerUpdate;
                        index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index);
                        Send(sendBuffer, 9, recHost, connection, ReliableChannel);
                        break;
                    // The connection is dropped from the listeners. If it belonged to a player,
                    // the player stays in Players but is marked disconnected and unbound from
                    // PlayerConnections, so further data from that pair no longer reaches the
                    // player handlers. The final removal is deferred 60 seconds by
                    // DisconnectCoroutine. Its handle is stored by player ID so that Reconnect or
                    // a new Join on the same account can cancel it. The search stops at the first
                    // matching player.
                    case NetworkEventType.DisconnectEvent:
                        for (int i = 0; i < Listeners.Count; i++)
                        {
                            if (Listeners[i].Host == recHost && Listeners[i].Connection == connection)
                            {
                                Listeners.RemoveAt(i);
                            }
                        }
                        foreach (Player player in Players.Values)
                        {
                            if (player.Host == recHost && player.Connection == connection)
                            {
                                Debug.Log("Player Disconnected");
                                player.disconnected = true;
                                PlayerConnections.Remove(IntIntToLong(player.Host, player.Connection));
                                DisconnectCoroutines[player.ID] = StartCoroutine(DisconnectCoroutine(player));
                                break;
                            }
                        }
                        break;
                    case NetworkEventType.Nothing:
                        break;
                    case NetworkEventType.BroadcastEvent:
                        break;
                }
            } while (networkEvent != NetworkEventType.Nothing);
        }

        /// <summary>
        /// Runs 60 seconds after a disconnect unless it is stopped first. It removes the player
        /// from DisconnectCoroutines and Players, destroys the character and detaches the clan
        /// membership. It then sends the remaining players a 5-byte PlayerDisconnect (type byte
        /// plus player ID) and sends listeners the new count. The player is removed from Players
        /// before the broadcast, so the departed player is not sent to. The Join branch of
        /// ExecuteRequest repeats this teardown inline, so the two copies must be kept in step.
        /// </summary>
        private IEnumerator DisconnectCoroutine(Player player)
        {
            yield return new WaitForSeconds(60f);
            DisconnectCoroutines.Remove(player.ID);
            Players.Remove(player.ID);
            Destroy(player.Character.gameObject);
            // A player who owns its clan takes the whole clan out of Clans. An ordinary member is
            // only removed from the member list.
            if (player.Clan != null)
            {
                if (player.Clan.Owner == player)
                {
                    Clans.Remove(player.Clan.ID);
                }
                else
                {
                    player.Clan.Members.Remove(player);
                }
            }
            // Both messages below are built in sendBuffer one after the other. The
            // PlayerDisconnect reaches every player before the ListenerUpdate overwrites the same
            // bytes.
            sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
            CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1);
            foreach (Player item in Players.Values)
            {
                item.Send(ReliableChannel, sendBuffer, 5);
            }
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.ListenerUpdate;
            index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index);
            for (int i = 0; i < Listeners.Count; i++)
            {
                Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
            }
        }

        /// <summary>
        /// Applies server-side damage to a mob and broadcasts the result. The layout is: type byte,
        /// mob ID at 1, new health at 5, position x and y at 9 and 13, knockback force at 17,
        /// player ID at 21. That makes 25 bytes for a mob that survives. The health slot is skipped
        /// with index += 4 and filled once the clamped health is known. A killed mob adds a 4-byte
        /// loot count at 25, then 5 bytes per loot entry (1-byte type, 4-byte count). An unknown
        /// mob ID sends nothing.
        /// </summary>
        public static void SendMobDamage(int id, int damage, Vector2 pos, float knockBackForce, int playerId)
        {
            int index = 0;
            if (World.Mobs.TryGetValue(id, out Mob mob))
            {
                sendBuffer[index++] = (byte)SendMessageType.MobDamage;
                index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
                index += 4;
                index = CopyBuffer(BitConverter.GetBytes(pos.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(pos.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(knockBackForce), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index);
                // Damage is clamped so that health stays between 0 and MaxHealth. Example: health
                // 10 and damage 15 give damage 10 and health 0. With health 90, MaxHealth 100 and
                // damage -20, health would reach 110, so damage becomes -10 and health ends at
                // 100.
                if (mob.Health - damage < 0)
                {
                    damage = mob.Health;
                }
                if (mob.Health - damage > mob.MaxHealth)
                {
                    damage = -(mob.MaxHealth - mob.Health);
                }
                mob.Health -= damage;
                CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, 5);
                // OnDead and OnHit receive the attacker's character only when playerId is
                // non-negative and names a current player. Otherwise they receive null.
                IHealth owner = playerId >= 0 && Players.TryGetValue(playerId, out Player attacker) ? attacker.Character : null;
                if (mob.Health <= 0)
                {
                    Debug.Log($"Mob Destroy {{ID:{id}}}");
                    index = CopyBuffer(BitConverter.GetBytes(mob.Loot.Length), sendBuffer, index);
                    for (int i = 0; i < mob.Loot.Length; i++)
                    {
                        sendBuffer[index++] = (byte)mob.Loot[i].Type;
                        index = CopyBuffer(BitConverter.GetBytes(mob.Loot[i].Count), sendBuffer, index);
                    }
                    // The mob leaves World.Mobs before OnDead runs. Unity's Destroy takes effect
                    // at the end of the frame, so the mob object can still run OnDead afterwards.
                    World.Mobs.Remove(id);
                    Destroy(mob.gameObject);
                    mob.OnDead(owner);
                }
                else
                {
                    // A surviving mob is pushed using the same hit position and force that the
                    // broadcast carries.
                    mob.AddKnockback(pos, knockBackForce);
                    mob.OnHit(owner);
                }
                foreach (Player player in Players.Values)
                {
                    player.Send(ReliableChannel, sendBuffer, index);
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as SendMobDamage, without knockback or clamping. The layout is:
        /// ID at 1, health at 5, position at 9 and 13, player ID at 17. A normal message is 21
        /// bytes, and loot data starts at 21. Health may go below zero, and any value at or below
        /// zero destroys the object. The destroyed object is then replaced by a new instance of
        /// NetworkResources.Environment[ResourceID].
        /// </summary>
        public static void SendEnvironmentDamage(int id, int damage, Vector2 pos, int playerId)
        {
            int index = 0;
            if (World.Environment.TryGetValue(id, out World_.Environment_.Environment environment))
            {
                sendBuffer[index++] = (byte)SendMessageType.EnviromentDamage;
                index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
                index += 4;
                index = CopyBuffer(BitConverter.GetBytes(pos.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(pos.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index);

                environment.Health -= damage;
                CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, 5);

                if (environment.Health <= 0)
                {
                    Debug.Log($"Environment Destroy {{ID:{id}}}");
                    index = CopyBuffer(BitConverter.GetBytes(environment.Loot.Length), sendBuffer, index);
                    for (int i = 0; i < environment.Loot.Length; i++)
                    {
                        sendBuffer[index++] = (byte)environment.Loot[i].Type;
                        index = CopyBuffer(BitConverter.GetBytes(environment.Loot[i].Count), sendBuffer, index);
                    }
                    World.Environment.Remove(id);
                    Destroy(environment.gameObject);
                }
                foreach (Player player in Players.Values)
                {
                    player.Send(ReliableChannel, sendBuffer, index);
                }
                // The replacement is spawned only after the broadcast, because
                // SendSpawnEnvironment builds its announcement in the same sendBuffer. ResourceID
                // is still readable here because Destroy takes effect at the end of the frame.
                if (environment.Health <= 0) SpawnEnvironment(NetworkResources.Environment[environment.ResourceID]);
            }
        }
        /// <summary>
        /// Damages a building owned by ownerID. The layout is: owner ID at 1, building ID at 5,
        /// health at 9, position at 13 and 17, player ID at 21, for 25 bytes. A destroyed building
        /// adds a loot count and 5-byte loot entries from 25. Destruction also lowers the owner's
        /// count for that BuildingID, which frees a slot for the limit check in CreateBuilding.
        /// </summary>
        public static void SendBuildingDamage(int ownerID, int id, int damage, Vector2 pos, int playerId)
        {
            int index = 0;
            if (Players.TryGetValue(ownerID, out Player owner) && owner.Buildings.TryGetValue(id, out Building building))
            {
                sendBuffer[index++] = (byte)SendMessageType.BuildDamage;
                index = CopyBuffer(BitConverter.GetBytes(ownerID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
                index += 4;
                index = CopyBuffer(BitConverter.GetBytes(pos.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(pos.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index);
                building.Health -= damage;
                CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, 9);
                if (building.Health <= 0)
                {
                    index = CopyBuffer(BitConverter.GetBytes(building.Loot.Length), sendBuffer, index);
                    for (int i = 0; i < building.Loot.Length; i++)
                    {
                        sendBuffer[index++] = (byte)building.Loot[i].Type;
                        index = CopyBuffer(BitConverter.GetBytes(building.Loot[i].Count), sendBuffer, index);
                    }
                    owner.Buildings.Remove(id);
                    owner.BuildingsCounts[building.BuildingID]--;
                    Destroy(building.gameObject);
                }
                foreach (Player player in Players.Values)
                {
                    player.Send(ReliableChannel, sendBuffer, index);
                }
            }
        }

        /// <summary>
        /// Copies bytes fromStart up to fromEnd (exclusive; -1 means the end) of fromBuffer into
        /// toBuffer, starting at index. It returns index plus fromBuffer.Length, so callers chain
        /// it as index = CopyBuffer(...). Example: writing a 4-byte int at index 1 fills bytes 1 to
        /// 4 and returns 5. Targets are written by plain indexing, so a message that runs past the
        /// end of a 65535-byte buffer throws IndexOutOfRangeException.
        /// </summary>
        public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
        {
            if (fromEnd == -1) fromEnd = fromBuffer.Length;
            for (int i = fromStart; i < fromEnd; i++)
            {
                toBuffer[i + index - fromStart] = fromBuffer[i];
            }
            return index + fromBuffer.Length;
        }

        /// <summary>
        /// Handles one message that is already in the static buffer; msgType is its first byte.
        /// Join, Reconnect and GetPing are accepted from any connection. Every other type is
        /// handled only when the host and connection pair is bound to a Player in
        /// PlayerConnections. Many handlers also require the player ID in the message to be that
        /// sender. Several handlers relay the incoming buffer itself: they rewrite byte 0 to the
        /// outgoing type and overwrite some fields in place.
        /// </summary>
        public static void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
        {
            // Key for PlayerConnections; IntIntToLong packs the host into the upper 32 bits and
            // the connection into the lower 32.
            long connID = IntIntToLong(host, connection);
            if (msgType.Equals(ReceiveMessageType.Join))
            {
                // A joining connection stops being a listener, so it no longer receives
                // ListenerUpdate messages.
                for (int i = 0; i < Listeners.Count; i++)
                {
                    if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                    {
                        Listeners.RemoveAt(i);
                    }
                }
                // The Join payload holds the account ID as 8 bytes at 1, the name length at 9, the
                // UTF-8 name from 13, and the skin ID directly after the name. Example: a 3-byte
                // name puts the skin ID at 16.
                long accountID = BitConverter.ToInt64(buffer, 1);

                // An existing player with the same account, or one already on this connection, is
                // removed before the new player is created. The removal is captured in a lambda
                // and run after the loop, because changing Players while enumerating it throws
                // InvalidOperationException. Each match replaces the lambda, so when several
                // players match, only the last one found is removed.
                Action disconnectOldPlayer = null;
                foreach (Player oldPlayer in Players.Values)
                {
                    if (oldPlayer.AccountID.Equals(accountID) || (oldPlayer.Host.Equals(host) && oldPlayer.Connection.Equals(connection)))
                    {
                        disconnectOldPlayer = () =>
                        {
                            // A player still in its 60-second grace period has a pending
                            // DisconnectCoroutine. Stopping it prevents that coroutine from
                            // running the same teardown again later.
                            if (DisconnectCoroutines.TryGetValue(oldPlayer.ID, out Coroutine coroutine))
                            {
                                Instance.StopCoroutine(coroutine);
                                DisconnectCoroutines.Remove(oldPlayer.ID);
                            }
                            // Only a session on a different connection is told it was replaced. A
                            // rejoin on the same connection skips this 2-byte GlobalMessage.
                            if (host != oldPlayer.Host || connection != oldPlayer.Connection)
                            {
                                sendBuffer[0] = (byte)SendMessageType.GlobalMessage;
                                sendBuffer[1] = (byte)GlobalMessageType.DisconnectPlayer;
                                oldPlayer.Send(ReliableChannel, sendBuffer, 2);
                            }
                            PlayerConnections.Remove(IntIntToLong(oldPlayer.Host, oldPlayer.Connection));
                            Players.Remove(oldPlayer.ID);
                            Destroy(oldPlayer.Character.gameObject);
                            if (oldPlayer.Clan != null)
                            {
                                if (oldPlayer.Clan.Owner == oldPlayer)
                                {
                                    Clans.Remove(oldPlayer.Clan.ID);
                                }
                                else
                                {
                                    oldPlayer.Clan.Members.Remove(oldPlayer);
                                }
                            }
                            sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
                            CopyBuffer(BitConverter.GetBytes(oldPlayer.ID), sendBuffer, 1);
                            foreach (Player item in Players.Values)
                            {
                                item.Send(ReliableChannel, sendBuffer, 5);
                            }
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.ListenerUpdate;
                            index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index);
                            for (int i = 0; i < Listeners.Count; i++)
                            {
                                Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                            }
                        };
                    }
                }

                if (disconnectOldPlayer != null) disconnectOldPlayer();

                // The limit is checked after any old session has been removed. Example: with 100
                // players, an account that rejoins first drops to 99, so it is not refused because
                // of its own earlier session.
                if (Players.Count < MaxPlayerCount)
                {
                    int nameLength = BitConverter.ToInt32(buffer, 9);
                    string name = Encoding.UTF8.GetString(buffer, 13, nameLength);
                    int skinID = BitConverter.ToInt32(buffer, 13 + nameLength);
                    Player player = new Player(connection, host, accountID, name, skinID);
                    // The player is bound to this connection at once but added to Players only
                    // after the snapshot is sent. As a result, the snapshot's player list and the
                    // UserCreate sends cover only the other players.
                    PlayerConnections.Add(connID, player);
                    // The Join reply is built in sendBuffer: type, new player ID, number of other
                    // players, one record per player, this player's position, then environment
                    // objects, mobs, statues, time and clans. The count at 5 is Players.Count
                    // before the new player is added.
                    int index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.Join;
                    index = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
                    // The UserCreate message for the other players is built in its own array, so
                    // it does not clash with the reply being assembled in sendBuffer. Its size is
                    // 29 plus the name bytes: 1 type + 4 ID + 8 account ID + 4 name length + 4
                    // skin ID + two 4-byte floats of 1000. Example: a 3-byte name gives 32 bytes.
                    byte[] nameData = Encoding.UTF8.GetBytes(name);
                    byte[] buf = new byte[nameData.Length + 29];
                    int bufIndex = 0;
                    buf[bufIndex++] = (byte)SendMessageType.UserCreate;
                    bufIndex = CopyBuffer(BitConverter.GetBytes(player.ID), buf, bufIndex);
                    bufIndex = CopyBuffer(BitConverter.GetBytes(player.AccountID), buf, bufIndex);
                    bufIndex = CopyBuffer(BitConverter.GetBytes(nameData.Length), buf, bufIndex);
                    bufIndex = CopyBuffer(nameData, buf, bufIndex);
                    bufIndex = CopyBuffer(BitConverter.GetBytes(skinID), buf, bufIndex);
                    bufIndex = CopyBuffer(BitConverter.GetBytes(1000f), buf, bufIndex);
                    bufIndex = CopyBuffer(BitConverter.GetBytes(1000f), buf, bufIndex);


                    // One pass does two things for each existing player: it appends that player's
                    // record to the reply and sends that player the UserCreate. A record holds ID,
                    // account ID, nickname length and bytes, health, skin, rating, position, tool,
                    // serialized abilities, and the buildings. Each building entry holds ID,
                    // resource ID, health, position and rotation.
                    foreach (var item in Players.Values)
                    {
                        byte[] nickname = Encoding.UTF8.GetBytes(item.Nickname);
                        index = CopyBuffer(BitConverter.GetBytes(item.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.AccountID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(nickname.Length), sendBuffer, index);
                        index = CopyBuffer(nickname, sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Character.Health), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.SkinID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Rating), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.y), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Character.ToolID), sendBuffer, index);
                        index = CopyBuffer(item.Character.Abilities.Serialize(), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(item.Buildings.Count), sendBuffer, index);
                        foreach (Building building in item.Buildings.Values)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, index);
                        }
                        item.Send(ReliableChannel, buf, buf.Length);
                    }


                    // The position written here is the character's position from before the next
                    // line moves it to (1000, 1000).
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), sendBuffer, index);
                    player.Character.Transform.position = new Vector3(1000, 1000);
                    // Environment and mob entries use the same field order as SendSpawnEnvironment
                    // and SendSpawnMob: ID, resource ID, scale x, position x and y, rotation z,
                    // health.
                    index = CopyBuffer(BitConverter.GetBytes(World.Environment.Count), sendBuffer, index);
                    foreach (World_.Environment_.Environment environment in World.Environment.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index);
                    }
                    index = CopyBuffer(BitConverter.GetBytes(World.Mobs.Count), sendBuffer, index);
                    foreach (Mob mob in World.Mobs.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index);
                    }
                    // Statue entries are shorter than mob entries: ID, resource ID and position x
                    // and y only.
                    index = CopyBuffer(BitConverter.GetBytes(World.Statues.Count), sendBuffer, index);
                    foreach (Statue statue in World.Statues.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index);
                    }
                    // The int cast binds tighter than %, so whole seconds are taken modulo 720 and
                    // the value stays between 0 and 719. Example: 1500.7 seconds since StartTime
                    // becomes 1500, which sends 60.
                    TimeSpan ago = DateTime.Now - StartTime;
                    index = CopyBuffer(BitConverter.GetBytes((int)ago.TotalSeconds % 720), sendBuffer, index);
                    // Each clan entry holds its ID, name length and UTF-8 name, the owner ID (or
                    // -1 when Owner is null), the member count, and the member IDs.
                    index = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, index);
                    foreach (Clan clan in Clans.Values)
                    {
                        byte[] clanName = Encoding.UTF8.GetBytes(clan.Name);
                        index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(clanName.Length), sendBuffer, index);
                        index = CopyBuffer(clanName, sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index);
                        for (int i = 0; i < clan.Members.Count; i++)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index);
                        }
                    }
                    // The snapshot can exceed a single packet, so it goes out on the fragmented
                    // reliable channel. Only after that is the player added to Players and the
                    // listeners told the new count.
                    player.Send(ReliableFragmentedChannel, sendBuffer, index);
                    Players.Add(player.ID, player);
                    index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.ListenerUpdate;
                    index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, index);
                    for (int i = 0; i < Listeners.Count; i++)
                    {
                        Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                    }
                }
                else
                {
                    // When the server is full, the connection gets a 2-byte GlobalMessage
                    // MaxPlayers and stays unbound. It was already removed from the listeners, so
                    // it receives no further ListenerUpdate messages.
                    int index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.GlobalMessage;
                    sendBuffer[index++] = (byte)GlobalMessageType.MaxPlayers;
                    Send(sendBuffer, 2,host,connection,ReliableChannel);
                }
            }
            else if (msgType.Equals(ReceiveMessageType.Reconnect))
            {
                // Reconnect carries the player ID at 1. It succeeds only while that ID still has a
                // pending DisconnectCoroutine, which means within 60 seconds of the disconnect.
                // The player then keeps all its state and is bound to the new connection.
                // Players[id] is present at that point because the player and the coroutine entry
                // are removed together.
                int id = BitConverter.ToInt32(buffer, 1);
                if (DisconnectCoroutines.TryGetValue(id, out Coroutine coroutine))
                {
                    DisconnectCoroutines.Remove(id);
                    Instance.StopCoroutine(coroutine);
                    Player player = Players[id];
                    PlayerConnections.Add(connID, player);
                    player.ChangeConnection(host, connection);
                    SendReconnect(player);
                }
                else
                {
                    int index = 0;
                    sendBuffer[index++] = (byte)SendMessageType.GlobalMessage;
                    sendBuffer[index++] = (byte)GlobalMessageType.SuccessAccount;
                    Send(sendBuffer,2, host, connection,ReliableChannel);
                }
            }
            else if (msgType.Equals(ReceiveMessageType.GetPing))
            {
                // A ping is answered with a single byte on the same connection, including
                // connections that have not joined.
                sendBuffer[0] = (byte)SendMessageType.GetPing;
                Send(sendBuffer, 1, host, connection, ReliableChannel);
            }
            else if (PlayerConnections.TryGetValue(connID, out Player sender))
            {
                switch (msgType)
                {
                    case ReceiveMessageType.GetPing:
                        break;
                    case ReceiveMessageType.Reconnect:
                        break;
                    case ReceiveMessageType.MovePlayer:
                        {
                            // The MovePlayer payload holds the player ID at 1, position x and y at
                            // 5 and 9, rotation at 13, and velocity x and y at 17 and 21. The
                            // client's values are taken over as the character's new state.
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                player.Character.Transform.position = new Vector2(BitConverter.ToSingle(buffer, 5), BitConverter.ToSingle(buffer, 9));
                                player.Character.Rigidbody.velocity = new Vector2(BitConverter.ToSingle(buffer, 17), BitConverter.ToSingle(buffer, 21));
                                player.Character.Transform.eulerAngles = new Vector3(0, 0, BitConverter.ToSingle(buffer, 13));
                                player.HasConnection = true;
                                player.MovesCount++;
                                // MovesCount counts the moves. AllPing adds the
                                // TimeSpan.Milliseconds part (0 to 999) of the gap since the
                                // previous move.
                                player.AllPing += (DateTime.Now - player.lastMoveTime).Milliseconds;
                                player.lastMoveTime = DateTime.Now;

                                float x = player.Character.Transform.position.x, y = player.Character.Transform.position.y, dx, dy;

                                // The ObjectsMove reply is: type, player count at 1 (filled in
                                // after the loop), then from 5 one 24-byte entry per reported
                                // player. Each entry holds ID, position x and y, rotation z, and
                                // velocity x and y.
                                sendBuffer[0] = (byte)SendMessageType.ObjectsMove;

                                int count = 0, index = 5;
                                foreach (Player item in Players.Values)
                                {
                                    if (!item.Equals(player))
                                    {
                                        dx = item.Character.Transform.position.x - x;
                                        dy = item.Character.Transform.position.y - y;
                                        // Another player is reported when within 30 units (squared
                                        // distance under 900) or in the same clan. When the mover
                                        // has no clan, player.Clan?.Equals(...) is null, which is
                                        // not true, so clanless movers see only nearby players.
                                        // Example: offsets of 18 and 24 give 324 + 576 = 900,
                                        // which is not under 900, so that player is left out.
                                        if (dx * dx + dy * dy < 900 ||  player.Clan?.Equals(item.Clan) == true)
                                        {
                                            count++;
                                            index = CopyBuffer(BitConverter.GetBytes(item.ID), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.x), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.y), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.eulerAngles.z), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Rigidbody.velocity.x), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Rigidbody.velocity.y), sendBuffer, index);
                                        }
                                    }
                                }
                                CopyBuffer(BitConverter.GetBytes(count), sendBuffer, 1);
                                {
                                    // The mob section reserves a 4-byte count slot at
                                    // mobCountIndex, followed by 24-byte mob entries in the same
                                    // format; the count is written back after the loop. Mobs with
                                    // ResourceID 7 are included at any distance.
                                    int mobCountIndex = index;
                                    {
                                        int mobCount = 0;
                                        index += 4;
                                        foreach (Mob mob in World.Mobs.Values)
                                        {
                                            dx = mob.Transform.position.x - x;
                                            dy = mob.Transform.position.y - y;
                                            if (mob.ResourceID.Equals(7) || dx * dx + dy * dy < 900)
                                            {
                                                mobCount ++;
                                                index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), sendBuffer, index);
                                            }
                                        }
                                        CopyBuffer(BitConverter.GetBytes(mobCount), sendBuffer, mobCountIndex);
                                        // Nothing is sent when neither list has entries. Example:
                                        // 2 players and 1 mob give 5 + 48 + 4 + 24 = 81 bytes.
                                        if (count + mobCount > 0)
                                        {
                                            player.Send(UnReliableFragmentedChannel, sendBuffer, index);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    // Sends the same reply as MovePlayer, but the sender's state is not changed
                    // and neither the clan rule nor the ResourceID 7 rule applies. Only players
                    // and mobs within 30 units are reported.
                    case ReceiveMessageType.NoMovePlayer:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                float x = player.Character.Transform.position.x, y = player.Character.Transform.position.y, dx, dy;
                                sendBuffer[0] = (byte)SendMessageType.ObjectsMove;
                                int count = 0, index = 5;
                                foreach (Player item in Players.Values)
                                {
                                    if (!item.Equals(player))
                                    {
                                        dx = item.Character.Transform.position.x - x;
                                        dy = item.Character.Transform.position.y - y;
                                        if (dx * dx + dy * dy < 900)
                                        {
                                            count++;
                                            index = CopyBuffer(BitConverter.GetBytes(item.ID), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.x), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.y), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.eulerAngles.z), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Rigidbody.velocity.x), sendBuffer, index);
                                            index = CopyBuffer(BitConverter.GetBytes(item.Character.Rigidbody.velocity.y), sendBuffer, index);
                                        }
                                    }
                                }
                                CopyBuffer(BitConverter.GetBytes(count), sendBuffer, 1);
                                {
                                    int mobCountIndex = index;
                                    {
                                        int mobCount = 0;
                                        index += 4;
                                        foreach (Mob mob in World.Mobs.Values)
                                        {
                                            dx = mob.Transform.position.x - x;
                                            dy = mob.Transform.position.y - y;
                                            if (dx * dx + dy * dy < 900)
                                            {
                                                mobCount++;
                                                index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), sendBuffer, index);
                                                index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), sendBuffer, index);
                                            }
                                        }
                                        CopyBuffer(BitConverter.GetBytes(mobCount), sendBuffer, mobCountIndex);
                                        if (count + mobCount > 0)
                                        {
                                            player.Send(UnReliableFragmentedChannel, sendBuffer, index);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    // Relays the first 6 bytes of the incoming message to every player, the sender
                    // included, with only the type byte changed. The contents are not checked
                    // against the sender.
                    case ReceiveMessageType.PlayerAnimation:
                        buffer[0] = (byte)SendMessageType.PlayerAnimation;
                        foreach (Player item in Players.Values)
                        {
                            item.Send(ReliableChannel, buffer, 6);
                        }
                        break;
                    // The same relay as PlayerAnimation, but with 9 bytes.
                    case ReceiveMessageType.MobAnimation:
                        buffer[0] = (byte)SendMessageType.MobAnimation;
                        foreach (Player item in Players.Values)
                        {
                            item.Send(ReliableChannel, buffer, 9);
                        }
                        break;
                    // The payload holds the player ID at 1 and the tool ID at 5. The tool is
                    // stored on the character, so later join and reconnect snapshots carry it. The
                    // 9 bytes are relayed to everyone.
                    case ReceiveMessageType.PlayerTool:
                        {
                            buffer[0] = (byte)SendMessageType.PlayerTool;
                            int playerId = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerId, out Player player) && player == sender)
                            {
                                int toolID = BitConverter.ToInt32(buffer, 5);
                                player.Character.ToolID = toolID;
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 9);
                                }
                            }
                        }
                        break;
                    // The fields are: resource ID at 1, position at 5 and 9, rotation at 13, owner
                    // ID at 17. World.GenerateBullet creates the bullet with owner type Player.
                    // This case sends no message itself.
                    case ReceiveMessageType.CreateBullet:
                        {
                            int index = 1;
                            int resourceID = BitConverter.ToInt32(buffer, index);
                            index += 4;
                            float pos_x = BitConverter.ToSingle(buffer, index);
                            index += 4;
                            float pos_y = BitConverter.ToSingle(buffer, index);
                            index += 4;
                            float rotation = BitConverter.ToSingle(buffer, index);
                            index += 4;
                            int ownerID = BitConverter.ToInt32(buffer, index);
                            index += 4;
                            World.GenerateBullet(resourceID, pos_x, pos_y, rotation, ownerID, ObjectType.Player);
                        }
                        break;
                    // Handles client-reported damage to an environment object. The damage at 5 is
                    // replaced by the new health, and bytes 9 to 20 are relayed as the client sent
                    // them. A normal relay is 21 bytes. On destruction, a loot count goes at 21
                    // followed by 5-byte entries, so 2 loot entries give 21 + 4 + 10 = 35 bytes.
                    case ReceiveMessageType.EnvironmentDamage:
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (World.Environment.TryGetValue(id, out World_.Environment_.Environment environment))
                            {
                                int damage = BitConverter.ToInt32(buffer, 5);
                                environment.Health -= damage;
                                CopyBuffer(BitConverter.GetBytes(environment.Health), buffer, 5);
                                int index = 21;
                                if (environment.Health <= 0)
                                {
                                    Debug.Log($"Environment Destroy {{ID:{id}}}");
                                    index = 21 + environment.Loot.Length * 5 + 4;
                                    CopyBuffer(BitConverter.GetBytes(environment.Loot.Length), buffer, 21);
                                    int lootIndex = 21 + 4;
                                    for (int i = 0; i < environment.Loot.Length; i++)
                                    {
                                        buffer[lootIndex++] = (byte)environment.Loot[i].Type;
                                        lootIndex = CopyBuffer(BitConverter.GetBytes(environment.Loot[i].Count), buffer, lootIndex);
                                    }
                                    World.Environment.Remove(id);
                                    // SendSpawnEnvironment, which announces the replacement,
                                    // writes to sendBuffer, not to the buffer this relay is built
                                    // in. So spawning before the broadcast leaves the relay
                                    // intact.
                                    SpawnEnvironment(NetworkResources.Environment[environment.ResourceID]);
                                    Destroy(environment.gameObject);
                                }
                                buffer[0] = (byte)SendMessageType.EnviromentDamage;
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, index);
                                }
                            }
                        }
                        break;
                    // Handles client-reported mob damage with the same layout and clamp as
                    // SendMobDamage. The fields are: ID at 1, damage replaced by health at 5, hit
                    // position at 9 and 13, knockback at 17, attacker ID at 21, for 25 bytes
                    // without loot. The knockback inputs are read after the broadcast. That works
                    // because only bytes 0 and 5 to 8 were rewritten.
                    case ReceiveMessageType.MobDamage:
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (World.Mobs.TryGetValue(id, out Mob mob))
                            {
                                int damage = BitConverter.ToInt32(buffer, 5);
                                if (mob.Health - damage < 0)
                                {
                                    damage = mob.Health;
                                }
                                if (mob.Health - damage > mob.MaxHealth)
                                {
                                    damage = -(mob.MaxHealth - mob.Health);
                                }
                                mob.Health -= damage;
                                CopyBuffer(BitConverter.GetBytes(mob.Health), buffer, 5);
                                int playerID = BitConverter.ToInt32(buffer, 21);
                                IHealth owner = playerID >= 0 && Players.TryGetValue(playerID, out Player attacker) ? attacker.Character : null;
                                int index = 25, lootIndex = 0;
                                if (mob.Health <= 0)
                                {
                                    Debug.Log($"Mob Destroy {{ID:{id}}}");
                                    // The loot count goes at 25 and the entries follow it.
                                    // Example: 3 loot entries give 25 + 4 + 15 = 44 bytes.
                                    index = 25 + mob.Loot.Length * 5 + 4;
                                    CopyBuffer(BitConverter.GetBytes(mob.Loot.Length), buffer, 25);
                                    lootIndex = 25 + 4;
                                    for (int i = 0; i < mob.Loot.Length; i++)
                                    {
                                        buffer[lootIndex++] = (byte)mob.Loot[i].Type;
                                        lootIndex = CopyBuffer(BitConverter.GetBytes(mob.Loot[i].Count), buffer, lootIndex);
                                    }
                                    World.Mobs.Remove(id);
                                    Destroy(mob.gameObject);
                                    buffer[0] = (byte)SendMessageType.MobDamage;
                                    foreach (Player item in Players.Values)
                                    {
                                        item.Send(ReliableChannel, buffer, index);
                                    }
                                    // OnDead runs after the broadcast, once the mob has already
                                    // left World.Mobs.
                                    mob.OnDead(owner);
                                }
                                else
                                {
                                    buffer[0] = (byte)SendMessageType.MobDamage;
                                    foreach (Player item in Players.Values)
                                    {
                                        item.Send(ReliableChannel, buffer, index);
                                    }
                                    Vector2 pos = new Vector2();
                                    pos.x = BitConverter.ToSingle(buffer, 9);
                                    pos.y = BitConverter.ToSingle(buffer, 13);
                                    float knockBackForce = BitConverter.ToSingle(buffer, 17);
                                    mob.AddKnockback(pos, knockBackForce);
                                    mob.OnHit(owner);
                                }
                            }
                        }
                        break;
                    // Handles client-reported player damage. Any bound connection may send it for
                    // any player ID. The damage at 5 is replaced by the new health, and 25 bytes
                    // are relayed with the killer ID at 21. A player whose health is already 0 or
                    // less is skipped, so a dead player cannot die twice or award a second kill.
                    case ReceiveMessageType.PlayerDamage:
                        {
                            buffer[0] = (byte)SendMessageType.PlayerDamage;
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player.Character.Health > 0)
                            {
                                int damage = BitConverter.ToInt32(buffer, 5);
                                player.Character.Health -= damage;
                                // Death hides the character and resets the victim's rating to 0.
                                // The killer's rating goes up by 1 when the killer ID is
                                // non-negative and names a current player.
                                if (player.Character.Health <= 0)
                                {

                                    player.Character.gameObject.SetActive(false);
                                    player.Rating = 0;
                                    int killerID = BitConverter.ToInt32(buffer, 21);
                                    if (killerID >= 0 && Players.TryGetValue(killerID, out Player killer))
                                    {
                                        killer.Rating++;
                                    }
                                }
                                CopyBuffer(BitConverter.GetBytes(player.Character.Health), buffer, 5);
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 25);
                                }
                            }
                        }
                        break;
                    // The payload holds the player ID at 1 and the experience as a float at 5.
                    // Only that player receives the 5-byte AddExperience message (type plus
                    // float). No experience total is kept here.
                    case ReceiveMessageType.AddExperience:
                        {
                            int index = 1;
                            int playerID = BitConverter.ToInt32(buffer, index);
                            index += 4;
                            float experience = BitConverter.ToSingle(buffer, index);
                            index += 4;
                            if (Players.TryGetValue(playerID, out Player player))
                            {
                                index = 0;
                                sendBuffer[index++] = (byte)SendMessageType.AddExperience;
                                index = CopyBuffer(BitConverter.GetBytes(experience), sendBuffer, index);
                                player.Send(ReliableChannel, sendBuffer, index);
                            }
                        }
                        break;
                    // The text length sits at 5, so the relay size is that length plus 9: type
                    // byte, the 4 bytes at 1, the length field, and the text. Example: a 12-byte
                    // text relays 21 bytes to every player, the sender included.
                    case ReceiveMessageType.ChatMessage:
                        {
                            buffer[0] = (byte)SendMessageType.ChatMessage;
                            int all = BitConverter.ToInt32(buffer, 5) + 9;
                            foreach (Player item in Players.Values)
                            {
                                item.Send(ReliableChannel, buffer, all);
                            }
                        }
                        break;
                    // The payload holds the owner player ID at 1, the building ID at 5, and damage
                    // at 9, which is replaced by the new health; 25 bytes are relayed. On
                    // destruction the loot count goes at 25, so 3 loot entries give 29 + 15 = 44
                    // bytes. The owner's count for that BuildingID also drops by one.
                    case ReceiveMessageType.BuildingDamage:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player))
                            {
                                int id = BitConverter.ToInt32(buffer, 5);
                                int damage = BitConverter.ToInt32(buffer, 9);
                                if (player.Buildings.TryGetValue(id, out Building building))
                                {
                                    building.Health -= damage;
                                    CopyBuffer(BitConverter.GetBytes(building.Health), buffer, 9);
                                    int index = 25;
                                    if (building.Health <= 0)
                                    {
                                        index = 29 + 5 * building.Loot.Length;
                                        int lootIndex = 25;
                                        lootIndex = CopyBuffer(BitConverter.GetBytes(building.Loot.Length), buffer, lootIndex);
                                        for (int i = 0; i < building.Loot.Length; i++)
                                        {
                                            buffer[lootIndex++] = (byte)building.Loot[i].Type;
                                            lootIndex = CopyBuffer(BitConverter.GetBytes(building.Loot[i].Count), buffer, lootIndex);
                                        }
                                        player.Buildings.Remove(id);
                                        player.BuildingsCounts[building.BuildingID]--;
                                        Destroy(building.gameObject);
                                    }
                                    buffer[0] = (byte)SendMessageType.BuildDamage;
                                    foreach (Player item in Players.Values)
                                    {
                                        item.Send(ReliableChannel, buffer, index);
                                    }
                                }
                            }
                        }
                        break;
                    // The heal at 5 is added to the sender's own health and replaced by the
                    // result, with no upper limit applied here. The 9 bytes are then relayed.
                    case ReceiveMessageType.PlayerHeal:
                        {
                            buffer[0] = (byte)SendMessageType.PlayerHeal;
                            int playerId = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerId, out Player player) && player == sender)
                            {
                                int heal = BitConverter.ToInt32(buffer, 5);
                                player.Character.Health += heal;
                                CopyBuffer(BitConverter.GetBytes(player.Character.Health), buffer, 5);
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 9);
                                }
                            }
                        }
                        break;
                    // The payload holds the player ID at 1, an index into
                    // NetworkResources.Buildings at 5, position at 9 and 13, and rotation at 17.
                    // The new building ID is written at 21 and 25 bytes are relayed. A player at
                    // the limit for that BuildingID gets no reply; the return simply leaves
                    // ExecuteRequest.
                    case ReceiveMessageType.CreateBuilding:
                        {
                            buffer[0] = (byte)SendMessageType.CreateBuilding;
                            int playerId = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerId, out Player player) && player == sender)
                            {
                                int buildingId = BitConverter.ToInt32(buffer, 5);
                                if (buildingId < NetworkResources.Buildings.Length)
                                {
                                    if (player.BuildingsCounts[NetworkResources.Buildings[buildingId].BuildingID] >= player.BuildingsMaxCounts[NetworkResources.Buildings[buildingId].BuildingID])
                                    {
                                        return;
                                    }
                                    Vector2 pos = new Vector2();
                                    pos.x = BitConverter.ToSingle(buffer, 9);
                                    pos.y = BitConverter.ToSingle(buffer, 13);
                                    float rotation = BitConverter.ToSingle(buffer, 17);
                                    Building building = Instantiate(NetworkResources.Buildings[buildingId]);
                                    // Each created building adds one to the player's count for its
                                    // BuildingID. Destruction in SendBuildingDamage or the
                                    // BuildingDamage case takes it off again.
                                    player.BuildingsCounts[building.BuildingID]++;
                                    building.Init(pos, rotation, player);
                                    CopyBuffer(BitConverter.GetBytes(building.ID), buffer, 21);
                                    player.Buildings.Add(building.ID, building);
                                    foreach (Player item in Players.Values)
                                    {
                                        item.Send(ReliableChannel, buffer, 25);
                                    }
                                }
                            }
                        }
                        break;
                    // Reactivates the character that was hidden on death and reinitializes it with
                    // the health for the player's skin from NetworkResources.SkinHealths. The
                    // resulting position overwrites bytes 5 to 12, and 13 bytes are relayed.
                    case ReceiveMessageType.PlayerRespawn:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                player.Character.gameObject.SetActive(true);
                                player.Character.Init(player, NetworkResources.SkinHealths[player.SkinID]);
                                buffer[0] = (byte)SendMessageType.PlayerRespawn;
                                CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), buffer, 5);
                                CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), buffer, 9);
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 13);
                                }
                            }
                        }
                        break;
                    // Only the clan owner can accept. The sender must own the clan whose ID is at
                    // 5, and the player at 1 must not already be a member. The player is then
                    // added and linked to the clan, and the 9 bytes (player ID, clan ID) are
                    // relayed to all players.
                    case ReceiveMessageType.AcceptClan:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player))
                            {
                                int clanID = BitConverter.ToInt32(buffer, 5);
                                if (Clans.TryGetValue(clanID, out Clan clan) && clan.Owner == sender && !clan.Members.Contains(player))
                                {
                                    clan.Members.Add(player);
                                    player.Clan = clan;
                                    Debug.Log($"Accept Clan {{Player:{player.Nickname}}} {{Clan {clan.Name}}}");
                                    buffer[0] = (byte)SendMessageType.AcceptClan;
                                    foreach (Player item in Players.Values)
                                    {
                                        item.Send(ReliableChannel, buffer, 9);
                                    }
                                }
                            }
                        }
                        break;
                    // A join request goes only to the clan owner, as 5 bytes: type plus the
                    // requesting player ID. Membership changes only when the owner answers with
                    // AcceptClan.
                    case ReceiveMessageType.JoinClan:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                int clanID = BitConverter.ToInt32(buffer, 5);
                                if (Clans.TryGetValue(clanID, out Clan clan))
                                {
                                    Debug.Log($"Join Clan {{Player:{player.Nickname}}} {{Clan {clan.Name}}}");
                                    buffer[0] = (byte)SendMessageType.JoinClan;
                                    clan.Owner.Send(ReliableChannel, buffer, 5);
                                }
                            }
                        }
                        break;
                    // Removes the sender from its clan's member list, clears the link, and tells
                    // all players with 5 bytes.
                    case ReceiveMessageType.LeaveClan:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                player.Clan.Members.Remove(player);
                                player.Clan = null;
                                buffer[0] = (byte)SendMessageType.LeaveClan;
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 5);
                                }
                            }
                        }
                        break;
                    // The payload holds the player ID at 1, the name length at 5, and the UTF-8
                    // name from 9. The new clan ID is written directly after the name, and 13 plus
                    // the length is relayed. Example: a 5-byte name puts the clan ID at 14 and
                    // sends 18 bytes.
                    case ReceiveMessageType.CreateClan:
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            int nameLength = BitConverter.ToInt32(buffer, 5);
                            string name = Encoding.UTF8.GetString(buffer, 9, nameLength);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                Clan clan = new Clan(name, player);
                                Clans.Add(clan.ID, clan);
                                Debug.Log($"Creating Clan {{Name:{name}}} {{Owner {player.Nickname}}}");
                                buffer[0] = (byte)SendMessageType.CreateClan;
                                CopyBuffer(BitConverter.GetBytes(clan.ID), buffer, 9 + nameLength);
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 13 + nameLength);
                                }
                            }
                        }
                        break;
                    // Only the owner can destroy a clan. All players are told first; then the
                    // owner and every member lose their clan link, and the clan leaves Clans.
                    case ReceiveMessageType.DestroyClan:
                        {
                            int clanID = BitConverter.ToInt32(buffer, 1);
                            if (Clans.TryGetValue(clanID, out Clan clan) && clan.Owner == sender)
                            {
                                Debug.Log($"Destroy Clan: {clan.Name}");
                                buffer[0] = (byte)SendMessageType.DestroyClan;
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 5);
                                }
                                clan.Owner.Clan = null;
                                for (int i = 0; i < clan.Members.Count; i++)
                                {
                                    clan.Members[i].Clan = null;
                                }
                                Clans.Remove(clanID);
                            }
                        }
                        break;
                    // Abilities are read with CharacterAbilities.Deserialize starting at offset 5,
                    // and the relay is 5 + DataSize bytes. The payload must therefore be exactly
                    // in that serialized format.
                    case ReceiveMessageType.ChangeAbilitys:
                        {
                            buffer[0] = (byte)SendMessageType.ChangeAbilitys;
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (Players.TryGetValue(playerID, out Player player) && player == sender)
                            {
                                player.Character.Abilities = CharacterAbilities.Deserialize(buffer, 5);
                                foreach (Player item in Players.Values)
                                {
                                    item.Send(ReliableChannel, buffer, 5 + CharacterAbilities.DataSize);
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Broadcasts a 22-byte Bullet message: type, resource ID, position x and y, rotation,
        /// owner ID, then one byte for the owner type.
        /// </summary>
        public static void SendCreateBullet(int resourceID, float pos_x, float pos_y, float rotation, int ownerID, ObjectType ownerType)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.Bullet;
            index = CopyBuffer(BitConverter.GetBytes(resourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(pos_x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(pos_y), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(rotation), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(ownerID), sendBuffer, index);
            sendBuffer[index++] = (byte)ownerType;
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }

        /// <summary>
        /// Sends count bytes of buffer to one host and connection pair. Ok and WrongConnection
        /// results are not logged; any other NetworkError code is logged as an error. No result is
        /// returned, so callers cannot tell whether a send went through.
        /// </summary>
        public static void Send(byte[] buffer, int count,int host,int connection,int channel)
        {
            NetworkTransport.Send(host, connection, channel, buffer, count, out byte error);
            switch (error)
            {
                case (byte)NetworkError.Ok:
                    {
                        break;
                    }
                case (byte)NetworkError.WrongConnection:
                    {
                        break;
                    }
                default:
                    Debug.LogError(error);
                    break;
            }
        }

        /// <summary>
        /// A 9-byte broadcast: type, mob ID, animation ID.
        /// </summary>
        public static void SendMobAnimation(int id, int animation)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.MobAnimation;
            index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(animation), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }
        /// <summary>
        /// Applies server-side damage to a player, using the same 25-byte layout as the
        /// PlayerDamage relay. The fields are: ID at 1, health at 5, position at 9 and 13,
        /// knockback at 17, and -1 at 21 as the killer. The kill-credit check requires a
        /// non-negative killer ID, so -1 awards nothing. Nothing is sent for an unknown or already
        /// dead player.
        /// </summary>
        public static void SendPlayerDamage(int id, int damage, Vector2 pos, float knockBackForce)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.PlayerDamage;
            index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
            if (Players.TryGetValue(id, out Player player))
            {
                if (player.Character.Health <= 0) return;
                index += 4;
                index = CopyBuffer(BitConverter.GetBytes(pos.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(pos.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(knockBackForce), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(-1), sendBuffer, index);
                player.Character.Health -= damage;
                if (player.Character.Health <= 0)
                {
                    player.Character.gameObject.SetActive(false);
                    player.Rating = 0;
                    int killerID = -1;
                    if (killerID >= 0 && Players.TryGetValue(killerID, out Player killer))
                    {
                        killer.Rating++;
                    }
                }
                CopyBuffer(BitConverter.GetBytes(player.Character.Health), sendBuffer, 5);
                foreach (Player item in Players.Values)
                {
                    item.Send(ReliableChannel, sendBuffer, index);
                }
            }
        }

        /// <summary>
        /// The layout is: type, mob ID, function ID, payload length, then bufLength bytes from buf
        /// when buf is given. With buf null, the length field is still written and 13 bytes are
        /// sent.
        /// </summary>
        public static void SendMobRPC(int id, int funcID, byte[] buf = null, int bufLength = 0)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.MobRPC;
            index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(funcID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(bufLength), sendBuffer, index);
            if (buf != null)
            {
                index = CopyBuffer(buf, sendBuffer, index, 0, bufLength);
            }
            foreach (Player item in Players.Values)
            {
                item.Send(ReliableChannel, sendBuffer, index);
            }
        }
        /// <summary>
        /// Broadcasts a mob using the same field order the snapshots use for mobs: ID, resource ID,
        /// scale x, position x and y, rotation z, health.
        /// </summary>
        public static void SendSpawnMob(Mob mob)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.Spawn;
            index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }
        /// <summary>
        /// Hands a callback and the prefab's RespawnTime to CoroutineManager.InvokeMethod. That
        /// callback instantiates the prefab and passes Init a further callback, which adds the mob
        /// to World.Mobs under its ID and announces it. Nothing is registered until Init calls
        /// back.
        /// </summary>
        public static void SpawnMob(Mob mobPref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                Instantiate(mobPref).Init((Mob mob) =>
                {
                    World.Mobs.Add(mob.ID, mob);
                    SendSpawnMob(mob);
                });
            }, mobPref.RespawnTime);
        }

        /// <summary>
        /// Uses the same field order as the environment entries in the join and reconnect
        /// snapshots.
        /// </summary>
        public static void SendSpawnEnvironment(World_.Environment_.Environment environment)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.EnvSpawn;
            index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }
        /// <summary>
        /// Follows the same deferred pattern as SpawnMob, but for statues, which are registered in
        /// World.Statues.
        /// </summary>
        public static void SpawnStatue(Statue statuePref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                Instantiate(statuePref).Init((Statue statue) =>
                {
                    World.Statues.Add(statue.ID, statue);
                    SendSpawnStatue(statue);
                });
            }, statuePref.RespawnTime);
        }
        /// <summary>
        /// Statue messages carry only ID, resource ID and position, with no scale, rotation or
        /// health.
        /// </summary>
        public static void SendSpawnStatue(Statue statue)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.StatueSpawn;
            index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }

        /// <summary>
        /// A 9-byte broadcast: type, statue ID, player ID.
        /// </summary>
        public static void SendStatueChangeTarget(int statueId, int playerId)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.StatueActive;
            index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }

        /// <summary>
        /// A 5-byte broadcast: type and statue ID.
        /// </summary>
        public static void SendDestroyStatue(int statueId)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.StatueDestroy;
            index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index);
            foreach (Player player in Players.Values)
            {
                player.Send(ReliableChannel, sendBuffer, index);
            }
        }

        /// <summary>
        /// Unlike SpawnMob and SpawnStatue, there is no delay. The instance is created at once, and
        /// it is registered and announced from the Init callback.
        /// </summary>
        public static void SpawnEnvironment(World_.Environment_.Environment environment)
        {
            Instantiate(environment).Init((World_.Environment_.Environment env) =>
            {
                World.Environment.Add(env.ID, env);
                SendSpawnEnvironment(env);
            });
        }

        /// <summary>
        /// Builds the snapshot for a reconnecting player. It matches the Join reply with three
        /// differences: there is no own player ID before the count, the count includes the
        /// reconnecting player (who is still in Players), and no separate own position follows the
        /// player records. It is sent on ReliableFragmentedChannel because it can span many
        /// fragments.
        /// </summary>
        public static void SendReconnect(Player player)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.Reconnect;
            index = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, index);
            foreach (Player item in Players.Values)
            {
                byte[] name = Encoding.UTF8.GetBytes(item.Nickname);
                index = CopyBuffer(BitConverter.GetBytes(item.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.AccountID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(name.Length), sendBuffer, index);
                index = CopyBuffer(name, sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Character.Health), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.SkinID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Rating), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Character.Transform.position.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Character.ToolID), sendBuffer, index);
                index = CopyBuffer(item.Character.Abilities.Serialize(), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(item.Buildings.Count), sendBuffer, index);
                foreach (Building building in item.Buildings.Values)
                {
                    index = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, index);
                }
            }
            index = CopyBuffer(BitConverter.GetBytes(World.Environment.Count), sendBuffer, index);
            foreach (World_.Environment_.Environment environment in World.Environment.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, index);
            }
            index = CopyBuffer(BitConverter.GetBytes(World.Mobs.Count), sendBuffer, index);
            foreach (Mob mob in World.Mobs.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, index);
            }
            index = CopyBuffer(BitConverter.GetBytes(World.Statues.Count), sendBuffer, index);
            foreach (Statue statue in World.Statues.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index);
            }
            TimeSpan ago = DateTime.Now - StartTime;
            index = CopyBuffer(BitConverter.GetBytes((int)ago.TotalSeconds % 720), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, index);
            foreach (Clan clan in Clans.Values)
            {
                byte[] name = Encoding.UTF8.GetBytes(clan.Name);
                index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(name.Length), sendBuffer, index);
                index = CopyBuffer(name, sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index);
                for (int i = 0; i < clan.Members.Count; i++)
                {
                    index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index);
                }
            }
            player.Send(ReliableFragmentedChannel, sendBuffer, index);
        }

        /// <summary>
        /// Packs the first value into the upper 32 bits and the second into the lower 32 to key
        /// PlayerConnections. Example: host 1 and connection 2 give 4294967296 + 2 = 4294967298;
        /// host 0 and connection 3 give 3.
        /// </summary>
        public static long IntIntToLong(long int1, long int2)
        {
            return (int1 << 32) | int2;
        }

        /// <summary>
        /// Channel IDs returned by AddChannel in Start, and -1 until Start has run.
        /// </summary>
        public static int ReliableChannel { get; private set; } = -1;
        public static int ReliableFragmentedChannel { get; private set; } = -1;
        public static int UnReliableFragmentedChannel { get; private set; } = -1;
        /// <summary>
        /// Join is refused once Players holds this many entries. Listeners receive this value in
        /// every ListenerUpdate.
        /// </summary>
        private static int MaxPlayerCount = 100;
        /// <summary>
        /// Connections that have connected but not yet joined. They receive only ListenerUpdate
        /// messages.
        /// </summary>
        public static List<Listener> Listeners = new List<Listener>();
        /// <summary>
        /// Binds a live connection, keyed by IntIntToLong(host, connection), to its Player. A
        /// player in its disconnect grace period is in Players but not here, so its messages are
        /// ignored until Reconnect rebinds it.
        /// </summary>
        public static Dictionary<long, Player> PlayerConnections = new Dictionary<long, Player>();
        /// <summary>
        /// All current players by player ID, including disconnected ones still inside the 60-second
        /// grace period. Broadcasts loop over every entry.
        /// </summary>
        public static Dictionary<int, Player> Players = new Dictionary<int, Player>();
        /// <summary>
        /// Pending DisconnectCoroutine handles by player ID. An entry means the player is waiting
        /// out the grace period and can still reconnect.
        /// </summary>
        public static Dictionary<int, Coroutine> DisconnectCoroutines = new Dictionary<int, Coroutine>();
        public static Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();
        /// <summary>
        /// The receive buffer, refilled by each NetworkTransport.Receive. Handlers read their
        /// fields from it, and many relay it after editing it in place.
        /// </summary>
        private static byte[] buffer = new byte[65535];
        /// <summary>
        /// The shared output buffer for every message the server builds. Each builder starts at
        /// index 0 and sends before returning, so two messages must never be assembled in it at the
        /// same time or interleaved.
        /// </summary>
        private static byte[] sendBuffer = new byte[65535];
        /// <summary>
        /// Set at the end of Start; Update does nothing while it is false.
        /// </summary>
        public static bool IsInitilized { get; private set; } = false;
    }
}
