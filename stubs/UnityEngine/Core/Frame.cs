// Stand-in for the Unity engine's frame: advances Time, then walks the current player loop (FixedUpdate's systems as often as the fixed step says).
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    internal static class Frame
    {
        static float s_FixedAccumulator;

        internal static void Run(float unscaledDelta)
        {
            SynchronizationContext.SetSynchronizationContext(MainThreadContext.Instance);
            Time.frameCount++;
            Time.unscaledDeltaTime = unscaledDelta;
            Time.unscaledTime += unscaledDelta;
            Time.realtimeSinceStartup += unscaledDelta;
            // The cap is a fixed 1/3 second, which is Unity's default for Time.maximumDeltaTime;
            // nothing here reads a setting that could change it.
            float delta = Math.Min(unscaledDelta, 1f / 3f) * Time.timeScale;
            Time.deltaTime = delta;
            s_FixedAccumulator += delta;
            foreach (var phase in LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                if (phase.type != typeof(global::UnityEngine.PlayerLoop.FixedUpdate)) { Walk(phase); continue; }
                float frameTime = Time.time;
                while (Time.fixedDeltaTime > 0f && s_FixedAccumulator >= Time.fixedDeltaTime)
                {
                    s_FixedAccumulator -= Time.fixedDeltaTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Time.time = frameTime - s_FixedAccumulator;
                    Walk(phase);
                }
                Time.deltaTime = delta;
                // Time.time only moves forward here, after the FixedUpdate phase. So systems in
                // earlier phases still read the previous frame's time, and if a custom loop drops
                // the FixedUpdate phase, time never advances at all. Unity updates it at the start
                // of the frame.
                Time.time = frameTime + delta;
            }
        }

        internal static void ResetTime()
        {
            s_FixedAccumulator = 0f;
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
        }

        static void Walk(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            if (system.subSystemList != null) foreach (var sub in system.subSystemList) Walk(sub);
        }

        static void ForEachBehaviour(Func<MonoBehaviour, Action> pick)
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (var go in Engine.s_GameObjects)
                if (go.activeInHierarchy)
                    foreach (var c in go.m_Components) if (c is MonoBehaviour mb && pick(mb) != null) behaviours.Add(mb);
            foreach (var mb in Engine.ByExecutionOrder(behaviours))
            {
                if (!mb.m_Started || !mb.m_EnableCalled || !mb.m_Enabled || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) continue;
                try { pick(mb)(); }
                catch (Exception e) { Debug.LogException(e, mb); }
            }
        }

        internal static void FixedUpdateBehaviours() { Engine.RunStarts(); ForEachBehaviour(mb => mb.m_FixedUpdate); }
        internal static void UpdateBehaviours() { Engine.RunStarts(); ForEachBehaviour(mb => mb.m_Update); }
        internal static void LateUpdateBehaviours() { Engine.RunStarts(); ForEachBehaviour(mb => mb.m_LateUpdate); }
        internal static void DelayedDynamicFrameRate() { Coroutines.Run(Coroutines.Phase.Update); }
        internal static void DelayedTasks() => MainThreadContext.Instance.Execute();
        internal static void Physics2DStep() => Physics2D.Simulate(Time.fixedDeltaTime);
        internal static void UpdatePreloading() => SceneManagement.SceneManager.UpdateLoading();
        internal static void EndOfFrame() { Coroutines.Run(Coroutines.Phase.EndOfFrame); Engine.FlushDestroyed(); }
    }

    // Unity's main-thread SynchronizationContext: continuations posted to it run inside the next frame.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        internal static readonly MainThreadContext Instance = new();
        readonly Queue<(SendOrPostCallback callback, object state)> m_Queue = new();

        public override void Post(SendOrPostCallback d, object state) { lock (m_Queue) m_Queue.Enqueue((d, state)); }
        public override void Send(SendOrPostCallback d, object state) => d(state);

        internal void Execute()
        {
            int count;
            lock (m_Queue) count = m_Queue.Count;
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state) item;
                lock (m_Queue) item = m_Queue.Dequeue();
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
