// Stand-in for UnityEngine.Coroutine and the yield instructions (Unity engine): coroutines resume on the engine loop's frames.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal object m_Waiting;
        internal float m_ResumeTime;
        internal bool m_Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_End = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public override bool keepWaiting
        {
            get
            {
                if (m_End < 0f) m_End = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_End) return true;
                m_End = -1f;
                return false;
            }
        }
    }

    internal static class Coroutines
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        internal static void Stop(Coroutine co)
        {
            co.m_Done = true;
            co.m_Owner.m_Coroutines.Remove(co);
        }

        // Runs the routine to its next yield and records what it waits for.
        internal static void Step(Coroutine co)
        {
            bool more;
            try { more = co.m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, co.m_Owner); more = false; }
            if (co.m_Done) return;
            if (!more) { Stop(co); return; }
            var current = co.m_Routine.Current;
            co.m_Waiting = current;
            if (current is WaitForSeconds w) co.m_ResumeTime = Time.time + w.m_Seconds;
            else if (current is IEnumerator nested && current is not CustomYieldInstruction) co.m_Waiting = co.m_Owner.StartCoroutine(nested);
        }

        static bool Ready(Coroutine co, Phase phase) => co.m_Waiting switch
        {
            WaitForFixedUpdate => phase == Phase.FixedUpdate,
            WaitForEndOfFrame => phase == Phase.EndOfFrame,
            _ when phase != Phase.Update => false,
            WaitForSeconds => Time.time >= co.m_ResumeTime,
            Coroutine nested => nested.m_Done,
            CustomYieldInstruction custom => !custom.keepWaiting,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        internal static void Run(Phase phase)
        {
            foreach (var go in Engine.s_GameObjects.ToArray())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Coroutines.Count > 0)
                        foreach (var co in mb.m_Coroutines.ToArray())
                            if (!co.m_Done && Ready(co, phase)) Step(co);
        }
    }
}
