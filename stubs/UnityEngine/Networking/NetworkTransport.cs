// Stand-in for Unity's low-level NetworkTransport, with real hosts on this machine: a UDP host (UdpHost) and
// a WebSocket host (WebSocketHost). Their events wait in one queue; Receive never blocks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkTransport
    {
        private static readonly List<TransportHost> hosts = new List<TransportHost>();
        private static readonly ConcurrentQueue<(NetworkEventType type, int host, int connection, byte[] data)> events = new ConcurrentQueue<(NetworkEventType, int, int, byte[])>();

        public static void Init(GlobalConfig config)
        {
        }

        public static int AddHost(HostTopology topology, int port, string ip)
        {
            hosts.Add(new UdpHost(hosts.Count, port, ip));
            return hosts.Count - 1;
        }

        public static int AddWebsocketHost(HostTopology topology, int port, string ip)
        {
            hosts.Add(new WebSocketHost(hosts.Count, port, ip));
            return hosts.Count - 1;
        }

        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            foreach (TransportHost host in hosts)
            {
                host.Poll();
            }
            // Here channelId is always 0 and error always Ok, whereas Unity reports the message's
            // channel.
            hostId = connectionId = channelId = receivedSize = 0;
            error = (byte)NetworkError.Ok;
            if (!events.TryDequeue(out var next)) return NetworkEventType.Nothing;
            hostId = next.host;
            connectionId = next.connection;
            // A message longer than the buffer is cut to fit, where Unity reports a MessageToLong
            // error.
            receivedSize = Math.Min(next.data.Length, bufferSize);
            Array.Copy(next.data, buffer, receivedSize);
            return next.type;
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            // channelId is ignored here, so every channel sends alike, unlike Unity, which applies
            // the channel's QosType.
            bool sent = hosts[hostId].Send(connectionId, buffer, size);
            error = (byte)(sent ? NetworkError.Ok : NetworkError.WrongConnection);
            return sent;
        }

        internal static void Enqueue(NetworkEventType type, int host, int connection, byte[] data = null)
        {
            events.Enqueue((type, host, connection, data ?? Array.Empty<byte>()));
        }
    }

    internal abstract class TransportHost
    {
        protected readonly int id;

        protected TransportHost(int id)
        {
            this.id = id;
        }

        internal virtual void Poll()
        {
        }

        internal abstract bool Send(int connection, byte[] buffer, int size);
    }
}
