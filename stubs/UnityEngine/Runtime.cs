// Stand-in for the game engine's small runtime helpers: Debug, Time, Random, Mathf and
// PlayerPrefs (kept in memory for the run). Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Log] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("[Exception] " + exception); }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get { return (float)EngineHost.Now; } }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static float Range(float min, float max)
        {
            // Never returns max itself, unlike Unity, whose float Random.Range can return max.
            return min + (float)random.NextDouble() * (max - min);
        }
    }

    public static class Mathf
    {
        /// <summary>
        /// Throws when min exceeds max, unlike Unity's Mathf.Clamp, which does not throw.
        /// </summary>
        public static int Clamp(int value, int min, int max) { return Math.Clamp(value, min, max); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return ints.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value) { ints[key] = value; }
    }
}
