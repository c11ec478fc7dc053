/*
 * Pairs a host number with a connection number, both fixed when constructed.
 */
namespace Room
{
    public class Listener
    {
        public int Host { get; }
        public int Connection { get; }

        public Listener(int host, int connection)
        {
            Host = host;
            Connection = connection;
        }
    }
}
