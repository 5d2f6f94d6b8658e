// Stand-in for MelonLoader's coroutines: a routine runs to its first yield at once, then once a
// frame; it understands null, WaitForSeconds, WaitForSecondsRealtime and nested routines.
// Not the real MelonLoader.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    /// <summary>Runs coroutines on the game's frame loop.</summary>
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public double WakeTime = double.MinValue, WakeRealtime = double.MinValue;
        }

        private static readonly List<Routine> _running = new List<Routine>();

        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            if (Advance(r)) _running.Add(r);
            return routine;
        }

        /// <summary>One frame for every waiting routine; StandIn.Frames calls it after the melons' OnUpdate.</summary>
        internal static void Process()
        {
            foreach (var r in _running.ToArray())
            {
                if (Time._time < r.WakeTime || Time._realtime < r.WakeRealtime) continue;
                if (!Advance(r)) _running.Remove(r);
            }
        }

        // Steps the innermost routine until it yields something to wait on; false once all are done.
        private static bool Advance(Routine r)
        {
            r.WakeTime = r.WakeRealtime = double.MinValue;
            while (r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e)
                {
                    MelonLogger.Error("Coroutine failed: " + e);
                    return false;
                }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case WaitForSeconds w: r.WakeTime = Time._time + w.Seconds; break;
                    case WaitForSecondsRealtime w: r.WakeRealtime = Time._realtime + w.Seconds; break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends every routine as a closing game does: each is disposed, innermost first, so its
        /// finally blocks run and the next launch finds no half-finished routine's state.
        /// </summary>
        internal static void Reset()
        {
            foreach (var r in _running)
                while (r.Stack.Count > 0) (r.Stack.Pop() as System.IDisposable)?.Dispose();
            _running.Clear();
        }
    }
}
