// Stand-in for Cysharp UniTask's static factory (UniTask.Delay, WaitForSeconds, Yield, NextFrame, WaitUntil, WhenAll, ...), PlayerLoopTiming and DelayType: waits resume on the engine's frames.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// This stub has only four of UniTask's timings; their numbers match the ones UniTask gives
    /// them.
    /// </summary>
    public enum PlayerLoopTiming { FixedUpdate = 4, Update = 8, PostLateUpdate = 12, LastPostLateUpdate = 13 }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public readonly partial struct UniTask
    {
        public static UniTask CompletedTask => default;
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public static UniTask FromCanceled(CancellationToken cancellationToken = default)
        {
            var p = new Promise();
            p.TrySetCanceled(cancellationToken);
            return new UniTask(p);
        }

        public static UniTask Yield(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) => Wait(timing, cancellationToken, false, () => true);

        public static UniTask NextFrame(CancellationToken cancellationToken = default) => NextFrame(PlayerLoopTiming.Update, cancellationToken);
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            return Wait(timing, cancellationToken, false, () => Time.frameCount != frame);
        }

        public static UniTask WaitForEndOfFrame(CancellationToken cancellationToken = default) => Yield(PlayerLoopTiming.LastPostLateUpdate, cancellationToken);
        public static UniTask WaitForFixedUpdate(CancellationToken cancellationToken = default) => Yield(PlayerLoopTiming.FixedUpdate, cancellationToken);

        public static UniTask WaitForSeconds(float duration, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromSeconds(duration), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        /// <summary>
        /// UniTask also has Delay overloads that take an ignoreTimeScale flag; this stub has only
        /// the ones that take a DelayType.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            float duration = (float)delayTimeSpan.TotalSeconds;
            if (delayType == DelayType.Realtime)
            {
                float start = Time.realtimeSinceStartup;
                return Wait(delayTiming, cancellationToken, false, () => Time.realtimeSinceStartup - start >= duration);
            }
            // As in Unity, the frame that starts the wait adds no time.
            int startFrame = Time.frameCount;
            float elapsed = 0f;
            return Wait(delayTiming, cancellationToken, false, () =>
            {
                if (Time.frameCount == startFrame && elapsed == 0f) return false;
                elapsed += delayTiming == PlayerLoopTiming.FixedUpdate ? Time.fixedDeltaTime
                    : delayType == DelayType.UnscaledDeltaTime ? Time.unscaledDeltaTime : Time.deltaTime;
                return elapsed >= duration;
            });
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, predicate);

        public static UniTask WaitUntil<T>(T state, Func<T, bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, () => predicate(state));

        public static UniTask WaitWhile<T>(T state, Func<T, bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, () => !predicate(state));

        public static UniTask WhenAll(params IEnumerable<UniTask> tasks)
        {
            var p = new Promise();
            int pending = 1;
            void Done()
            {
                if (--pending == 0) p.TrySetResult();
            }
            foreach (var task in tasks)
            {
                var source = task.promise;
                if (source == null) continue;
                pending++;
                source.OnCompleted(() =>
                {
                    if (source.error != null) p.TrySetException(source.error);
                    else Done();
                });
            }
            Done();
            return new UniTask(p);
        }

        // Checks `done` on each run of the timing's runner, from its next run on; a canceled token ends the wait as canceled.
        static UniTask Wait(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately, Func<bool> done)
        {
            if (cancellationToken.IsCancellationRequested) return FromCanceled(cancellationToken);
            var p = new Promise();
            CancellationTokenRegistration registration = default;
            if (cancelImmediately && cancellationToken.CanBeCanceled)
                registration = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            PlayerLoopHelper.Add(timing, () =>
            {
                if (p.status == UniTaskStatus.Pending)
                {
                    if (cancellationToken.IsCancellationRequested) p.TrySetCanceled(cancellationToken);
                    else
                    {
                        try
                        {
                            if (!done()) return true;
                            p.TrySetResult();
                        }
                        catch (Exception e) { p.TrySetException(e); }
                    }
                }
                registration.Dispose();
                return false;
            });
            return new UniTask(p);
        }
    }

    // The runners that UniTask inserts into the engine's player loop, one per timing.
    internal static class PlayerLoopHelper
    {
        sealed class Runner
        {
            readonly List<Func<bool>> items = new(), added = new();

            public void Add(Func<bool> item) => added.Add(item);
            public void Clear() { items.Clear(); added.Clear(); }

            // Items added while running wait for the next run.
            public void Run()
            {
                if (this == runners[PlayerLoopTiming.Update]) heartbeat = Time.frameCount;
                items.AddRange(added);
                added.Clear();
                int kept = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    bool keep;
                    try { keep = items[i](); }
                    catch (Exception e) { Debug.LogException(e); keep = false; }
                    if (keep) items[kept++] = items[i];
                }
                items.RemoveRange(kept, items.Count - kept);
            }
        }

        static readonly Dictionary<PlayerLoopTiming, Runner> runners = new()
        {
            [PlayerLoopTiming.FixedUpdate] = new Runner(),
            [PlayerLoopTiming.Update] = new Runner(),
            [PlayerLoopTiming.PostLateUpdate] = new Runner(),
            [PlayerLoopTiming.LastPostLateUpdate] = new Runner(),
        };

        static int heartbeat = int.MinValue;

        // A host reset tears the world down: waits of the old world never resume.
        static PlayerLoopHelper() => Host.Resetting += () => { foreach (var runner in runners.Values) runner.Clear(); };

        internal static void Add(PlayerLoopTiming timing, Func<bool> item)
        {
            // The Update runner marks each frame it runs; if it stopped (loop not yet set up, or replaced), insert the runners again.
            int frame = Time.frameCount;
            if (frame != heartbeat && frame != heartbeat + 1) Install();
            runners[timing].Add(item);
        }

        /// <summary>
        /// UniTask inserts its runners once, before the first scene loads, at the start and end of
        /// every phase; this stub inserts them on first use, and again whenever the Update runner
        /// has stopped, and only at the three phases below.
        /// </summary>
        static void Install()
        {
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null || Contains(loop)) return;
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                ref var phase = ref loop.subSystemList[i];
                if (phase.type == typeof(UnityEngine.PlayerLoop.FixedUpdate)) Insert(ref phase, PlayerLoopTiming.FixedUpdate, true);
                else if (phase.type == typeof(UnityEngine.PlayerLoop.Update)) Insert(ref phase, PlayerLoopTiming.Update, true);
                else if (phase.type == typeof(UnityEngine.PlayerLoop.PostLateUpdate))
                {
                    Insert(ref phase, PlayerLoopTiming.PostLateUpdate, true);
                    Insert(ref phase, PlayerLoopTiming.LastPostLateUpdate, false);
                }
            }
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }

        static void Insert(ref UnityEngine.LowLevel.PlayerLoopSystem phase, PlayerLoopTiming timing, bool first)
        {
            var system = new UnityEngine.LowLevel.PlayerLoopSystem { type = typeof(Runner), updateDelegate = runners[timing].Run };
            var list = new List<UnityEngine.LowLevel.PlayerLoopSystem>(phase.subSystemList ?? Array.Empty<UnityEngine.LowLevel.PlayerLoopSystem>());
            list.Insert(first ? 0 : list.Count, system);
            phase.subSystemList = list.ToArray();
        }

        static bool Contains(UnityEngine.LowLevel.PlayerLoopSystem system)
        {
            if (system.type == typeof(Runner)) return true;
            if (system.subSystemList != null)
                foreach (var sub in system.subSystemList)
                    if (Contains(sub)) return true;
            return false;
        }
    }
}
