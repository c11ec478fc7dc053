// Stand-in for Unity's NetworkTransport settings: kept as given. Channels are numbered and not told apart;
// the SSL paths are kept, not served.
namespace UnityEngine.Networking
{
    public class GlobalConfig
    {
    }

    public class ConnectionConfig
    {
        private byte channelCount;
        public ushort FragmentSize;
        public ushort WebSocketReceiveBufferMaxSize;
        public ushort UdpSocketReceiveBufferMaxSize;
        public string SSLCertFilePath;
        public string SSLCAFilePath;
        public string SSLPrivateKeyFilePath;

        public byte AddChannel(QosType value)
        {
            return channelCount++;
        }
    }

    public class HostTopology
    {
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
        }
    }

    public enum QosType
    {
        Reliable,
        ReliableFragmented,
        UnreliableFragmented
    }

    public enum NetworkEventType
    {
        DataEvent,
        ConnectEvent,
        DisconnectEvent,
        Nothing,
        BroadcastEvent
    }

    public enum NetworkError
    {
        Ok,
        WrongConnection
    }
}
