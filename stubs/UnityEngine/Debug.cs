// Stand-in for Unity's Debug and Random: the log goes to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so this never returns maxInclusive, unlike Unity's float
            // Range, which can return its upper bound.
            return minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        }
    }
}
