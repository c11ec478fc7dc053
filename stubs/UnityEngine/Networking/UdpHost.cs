// Stand-in for Unity's UDP host: a UDP socket, each datagram one message. The first datagram from an address
// that is not connected opens a connection (then is its first message, if not empty); an empty datagram closes it.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    internal sealed class UdpHost : TransportHost
    {
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly Dictionary<EndPoint, int> connections = new Dictionary<EndPoint, int>();
        private readonly Dictionary<int, EndPoint> addresses = new Dictionary<int, EndPoint>();
        private readonly byte[] datagram = new byte[65535];
        private int lastConnection;

        internal UdpHost(int id, int port, string ip) : base(id)
        {
            // A null ip throws here, whereas Unity's AddHost with a null ip listens on every
            // address.
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
        }

        internal override void Poll()
        {
            while (socket.Poll(0, SelectMode.SelectRead))
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int size = socket.ReceiveFrom(datagram, ref from);
                if (!connections.TryGetValue(from, out int connection))
                {
                    connection = ++lastConnection;
                    connections[from] = connection;
                    addresses[connection] = from;
                    NetworkTransport.Enqueue(NetworkEventType.ConnectEvent, id, connection);
                }
                else if (size == 0)
                {
                    // Only an empty datagram disconnects here; Unity also drops a peer that stays
                    // silent past its timeout.
                    connections.Remove(from);
                    addresses.Remove(connection);
                    NetworkTransport.Enqueue(NetworkEventType.DisconnectEvent, id, connection);
                }
                if (size > 0) NetworkTransport.Enqueue(NetworkEventType.DataEvent, id, connection, datagram[..size]);
            }
        }

        internal override bool Send(int connection, byte[] buffer, int size)
        {
            if (!addresses.TryGetValue(connection, out EndPoint address)) return false;
            socket.SendTo(buffer, 0, size, SocketFlags.None, address);
            return true;
        }
    }
}
