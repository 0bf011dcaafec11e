// Stand-in for the game engine's frame loop and coroutines. The host program calls
// EngineHost.RunFrame() once per frame, as the engine would. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int yieldFrame;
        internal double resumeAt;
        internal Coroutine waitFor;
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class EngineHost
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> notStarted = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static int frame;

        internal static double Now { get { return clock.Elapsed.TotalSeconds; } }

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            notStarted.Add(behaviour);
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            if (!behaviours.Remove(behaviour))
                return;
            notStarted.Remove(behaviour);
            foreach (var c in coroutines)
            {
                if (c.owner == behaviour)
                    c.done = true;
            }
            SendMessage(behaviour, "OnDestroy");
        }

        /// <summary>
        /// One frame: Start on behaviours added since the last frame, Update on every live
        /// behaviour, then each waiting coroutine once.
        /// </summary>
        public static void RunFrame()
        {
            frame++;
            var starting = notStarted.ToArray();
            notStarted.Clear();
            foreach (var b in starting)
            {
                if (!b.destroyed)
                    SendMessage(b, "Start");
            }
            foreach (var b in behaviours.ToArray())
            {
                if (!b.destroyed)
                    SendMessage(b, "Update");
            }
            foreach (var c in coroutines.ToArray())
            {
                if (!c.done && c.yieldFrame < frame && c.resumeAt <= Now && (c.waitFor == null || c.waitFor.done))
                    Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>
        /// What the engine sends when the game is paused (true) and resumed (false).
        /// </summary>
        public static void SendApplicationPause(bool paused)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!b.destroyed)
                    SendMessage(b, "OnApplicationPause", paused);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                c.done = true;
                return;
            }
            c.yieldFrame = frame;
            // Only WaitForSeconds and Coroutine are recognized here. Any other yielded value, such
            // as an AsyncOperation or WaitForEndOfFrame, resumes on the next frame, while Unity
            // waits for the operation to finish or for the end of the frame.
            var wait = c.routine.Current as WaitForSeconds;
            // The delay is counted on a real-time stopwatch, unlike Unity, where WaitForSeconds
            // uses scaled game time.
            c.resumeAt = wait == null ? 0 : Now + wait.seconds;
            c.waitFor = c.routine.Current as Coroutine;
        }

        // Messages are found by name, public or not, on the behaviour's class or its bases.
        static void SendMessage(MonoBehaviour behaviour, string message, params object[] args)
        {
            var types = Array.ConvertAll(args, a => a.GetType());
            for (var t = behaviour.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(behaviour, args);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Debug.LogException(ex.InnerException);
                    }
                    return;
                }
            }
        }
    }
}
