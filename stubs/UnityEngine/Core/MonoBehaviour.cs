// Stand-in for Unity's UnityEngine.MonoBehaviour and coroutines (engine core): messages are found and invoked
// by reflection (so Harmony patches on them apply); coroutines resume on null, WaitForSeconds, WaitForEndOfFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy)
            {
                // Unity reports this error through its own log; this stub writes the same text
                // straight to standard error instead.
                Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Coroutines.Step(co);
            return co;
        }

        internal override void Message(string name)
        {
            MethodInfo method = Find(GetType(), name);
            if (method is null)
            {
                return;
            }
            try
            {
                // The return value is dropped, so a Start or other message declared as IEnumerator
                // is never run as a coroutine, unlike in Unity; calling it builds the iterator,
                // and none of its body runs.
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                EngineHost.LogException(e.InnerException ?? e, this, name);
            }
        }

        internal bool Has(string name) => Find(GetType(), name) != null;

        private static MethodInfo Find(Type type, string name)
        {
            if (s_Messages.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found is null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            }
            return s_Messages[(type, name)] = found;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal object Waiting;
        internal int YieldFrame;
        internal float WakeTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>The engine's coroutine scheduler.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Waiting = new List<Coroutine>();

        internal static void Step(Coroutine co)
        {
            bool more;
            try
            {
                more = co.Routine.MoveNext();
            }
            catch (Exception e)
            {
                EngineHost.LogException(e, co.Owner, "coroutine");
                more = false;
            }
            if (!more || co.Done)
            {
                co.Done = true;
                s_Waiting.Remove(co);
                return;
            }
            co.Waiting = co.Routine.Current;
            co.YieldFrame = Time.frameCount;
            if (co.Waiting is WaitForSeconds w)
            {
                co.WakeTime = Time.time + w.Seconds;
            }
            if (!s_Waiting.Contains(co))
            {
                s_Waiting.Add(co);
            }
        }

        /// <summary>Resumes the coroutines due now: after Update (endOfFrame false) or at the end of the frame.</summary>
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine co in s_Waiting.ToArray())
            {
                if (co.Done || !s_Waiting.Contains(co))
                {
                    continue;
                }
                // Any yielded value other than WaitForSeconds and WaitForEndOfFrame, a Coroutine
                // included, resumes on the next frame's pass; unlike Unity, yielding a nested
                // Coroutine does not wait for it to finish.
                bool due = endOfFrame
                    ? co.Waiting is WaitForEndOfFrame
                    : !(co.Waiting is WaitForEndOfFrame) && co.YieldFrame < Time.frameCount
                      && (!(co.Waiting is WaitForSeconds) || Time.time >= co.WakeTime);
                if (due)
                {
                    Step(co);
                }
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (co != null)
            {
                co.Done = true;
                s_Waiting.Remove(co);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Waiting.ToArray())
            {
                if (ReferenceEquals(co.Owner, owner))
                {
                    Stop(co);
                }
            }
        }
    }
}
