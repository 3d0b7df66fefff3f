// Stand-in for the UnityEngine types the mod uses (Vector3, Time, Debug); not Unity itself.
using System.Diagnostics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the host started.</summary>
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogWarning(object message) => System.Console.WriteLine("WRN " + message);
    }
}
