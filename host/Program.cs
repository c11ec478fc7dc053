using System.Diagnostics;
using System.Threading;
using Room;
using UnityEngine;

namespace Host
{
    // The engine's part, which Unity plays in the game: the scene holds the server's game object,
    // and frames run in real time until the process is stopped.
    public static class Program
    {
        public static Server Load()
        {
            return new GameObject("Server").AddComponent<Server>();
        }

        public static void Main()
        {
            Load();
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)(now - last));
                last = now;
                Thread.Sleep(10);
            }
        }
    }
}
