// Stand-in for the UnityEngine parts that the TikTokStreamerBridge mod and the stand-in game use; not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("WRN " + message); }
        public static void LogError(object message) { Console.WriteLine("ERR " + message); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() { return string.Format("RGBA({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", r, g, b, a); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public static class Time
    {
        /// <summary>Seconds the last frame of the host's main loop took.</summary>
        public static float unscaledDeltaTime;
    }

    public static class Random
    {
        static readonly System.Random rnd = new System.Random();
        /// <summary>An int from min (inclusive) to max (exclusive).</summary>
        public static int Range(int min, int max) { lock (rnd) { return rnd.Next(min, max); } }
    }

    /// <summary>A spawned object and the components it holds.</summary>
    public class Transform
    {
        public readonly List<object> components = new List<object>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return components.FindAll(c => c is T).ConvertAll(c => (T)c).ToArray(); }
    }

    public class ParticleSystem
    {
        Color startColor;
        public ParticleSystem(Color color) { startColor = color; }
        /// <summary>A handle on the system's settings: writes go to the system itself.</summary>
        public MainModule main { get { return new MainModule(this); } }
        public struct MainModule
        {
            readonly ParticleSystem system;
            public MainModule(ParticleSystem system) { this.system = system; }
            public Color startColor { get { return system.startColor; } set { system.startColor = value; } }
        }
    }
}
