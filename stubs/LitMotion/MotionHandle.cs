// Stand-in for LitMotion's running motions (MotionHandle, MotionScheduler, the player-loop runners, the UniTask bridge): motions advance on the engine frames, bind their eased value and complete.
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.LowLevel;

namespace LitMotion
{
    public readonly struct MotionHandle
    {
        internal readonly MotionCore Motion;
        internal MotionHandle(MotionCore motion) => Motion = motion;

        /// <summary>
        /// Internal in this stub, whereas LitMotion lets callers check IsActive on a handle
        /// publicly.
        /// </summary>
        internal bool IsActive() => Motion != null && Motion.Active;

        public bool TryCancel()
        {
            if (!IsActive()) return false;
            Motion.Cancel();
            return true;
        }

        public bool TryComplete()
        {
            if (!IsActive()) return false;
            Motion.Complete();
            return true;
        }

        // Cancels the motion when the component's GameObject is destroyed.
        public MotionHandle AddTo(Component component)
        {
            var linker = component.GetComponent<MotionHandleLinker>();
            if (!linker) linker = component.gameObject.AddComponent<MotionHandleLinker>();
            linker.Handles.RemoveAll(h => !h.IsActive());
            linker.Handles.Add(this);
            return this;
        }

        public UniTask.Awaiter GetAwaiter() => ToUniTask().GetAwaiter();

        public UniTask ToUniTask(CancellationToken cancellationToken = default) => ToUniTask(CancelBehavior.Cancel, cancellationToken);

        // Completes when the motion completes; is canceled when the motion is canceled or the token fires (which cancels or completes the motion).
        public UniTask ToUniTask(CancelBehavior cancelBehavior, CancellationToken cancellationToken = default)
        {
            if (!IsActive()) return UniTask.CompletedTask;
            var motion = Motion;
            var source = new UniTaskCompletionSource();
            if (cancellationToken.IsCancellationRequested)
            {
                source.TrySetCanceled(cancellationToken);
                Stop(motion, cancelBehavior);
                return source.Task;
            }
            var registration = cancellationToken.CanBeCanceled
                ? cancellationToken.Register(() => { source.TrySetCanceled(cancellationToken); Stop(motion, cancelBehavior); })
                : default;
            motion.Ended += completed =>
            {
                registration.Dispose();
                if (completed) source.TrySetResult();
                else source.TrySetCanceled();
            };
            return source.Task;
        }

        static void Stop(MotionCore motion, CancelBehavior behavior)
        {
            if (!motion.Active) return;
            if (behavior == CancelBehavior.Complete) motion.Complete();
            else motion.Cancel();
        }
    }

    internal sealed class MotionHandleLinker : MonoBehaviour
    {
        internal readonly List<MotionHandle> Handles = new();

        void OnDestroy()
        {
            foreach (var handle in Handles.ToArray()) handle.TryCancel();
            Handles.Clear();
        }
    }

    public interface IMotionScheduler { }

    /// <summary>
    /// This stub exposes only three schedulers; LitMotion's MotionScheduler also has others such as
    /// Update and LateUpdate.
    /// </summary>
    public static class MotionScheduler
    {
        public static IMotionScheduler UpdateRealtime => MotionRunner.UpdateRealtime;
        public static IMotionScheduler FixedUpdate => MotionRunner.FixedUpdate;
        public static IMotionScheduler PreLateUpdate => MotionRunner.PreLateUpdate;
    }

    // One motion's time, loops, ease and callbacks; the value part is in Motion<,,>.
    internal abstract class MotionCore
    {
        internal static readonly Exception TargetDestroyed = new InvalidOperationException("The object a motion is bound to has been destroyed.");

        internal float Duration, Delay;
        internal int Loops = 1;
        internal LoopType LoopType;
        internal Ease Ease;
        internal AnimationCurve Curve;
        internal bool ImmediateBind = true, Started, Active = true;
        internal MotionRunner Runner;
        internal double StartClock;
        internal MotionSequence Owner;
        internal Action OnComplete;
        internal Action<bool> Ended;

        internal float TotalDuration => Delay + (Loops < 0 ? Duration : Duration * Loops);

        internal float Eased(float t) => Curve != null ? Curve.Evaluate(t) : EaseUtility.Evaluate(t, Ease);
        internal abstract void ApplyProgress(float t);

        // t: seconds since the motion started, delay included.
        internal void SetTime(double t)
        {
            if (!Active || t < Delay) return;
            double local = t - Delay;
            if (Duration <= 0f || (Loops >= 0 && local >= (double)Duration * Loops)) { Complete(); return; }
            long loop = (long)(local / Duration);
            float progress = (float)((local - loop * (double)Duration) / Duration);
            ApplyProgress(LoopType == LoopType.Yoyo && (loop & 1) == 1 ? 1f - progress : progress);
        }

        internal virtual void Complete()
        {
            if (!Active) return;
            Active = false;
            Guard(() => ApplyProgress(LoopType == LoopType.Yoyo && Loops > 0 && Loops % 2 == 0 ? 0f : 1f));
            if (OnComplete != null) Guard(OnComplete);
            Ended?.Invoke(true);
        }

        internal virtual void Cancel()
        {
            if (!Active) return;
            Active = false;
            Ended?.Invoke(false);
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) when (e != TargetDestroyed) { Debug.LogException(e); }
            catch { }
        }
    }

    internal sealed class Motion<TValue, TOptions, TAdapter> : MotionCore
        where TValue : struct where TOptions : struct, IMotionOptions where TAdapter : struct, IMotionAdapter<TValue, TOptions>
    {
        internal TValue From, To;
        internal TOptions Options;
        internal Action<TValue> Binder;

        internal override void ApplyProgress(float t)
        {
            if (Binder == null) return;
            var context = new MotionEvaluationContext { Progress = Eased(t) };
            Binder(default(TAdapter).Evaluate(ref From, ref To, ref Options, context));
        }
    }

    // Runs the motions of one scheduler from a system inserted at the start of a player-loop phase; the fixed-step clock counts its own steps.
    internal sealed class MotionRunner : IMotionScheduler
    {
        internal static readonly MotionRunner Update = new(typeof(UnityEngine.PlayerLoop.Update), () => Time.time);
        internal static readonly MotionRunner UpdateRealtime = new(typeof(UnityEngine.PlayerLoop.Update), () => Time.unscaledTime);
        internal static readonly MotionRunner FixedUpdate = new(typeof(UnityEngine.PlayerLoop.FixedUpdate), null);
        internal static readonly MotionRunner PreLateUpdate = new(typeof(UnityEngine.PlayerLoop.PreLateUpdate), () => Time.time);

        static MotionRunner() => Host.Resetting += () => { foreach (var r in new[] { Update, UpdateRealtime, FixedUpdate, PreLateUpdate }) { r.motions.Clear(); r.Clock = 0; } };

        readonly Type phase;
        readonly Func<float> clock;
        readonly PlayerLoopSystem.UpdateFunction tick;
        readonly List<MotionCore> motions = new();
        internal double Clock;

        MotionRunner(Type phase, Func<float> clock)
        {
            this.phase = phase;
            this.clock = clock;
            tick = Tick;
        }

        internal void Add(MotionCore motion)
        {
            Install();
            motion.StartClock = Clock;
            motions.Add(motion);
        }

        void Install()
        {
            var root = PlayerLoop.GetCurrentPlayerLoop();
            var phases = root.subSystemList;
            for (int i = 0; i < phases.Length; i++)
            {
                if (phases[i].type != phase) continue;
                var subs = phases[i].subSystemList ?? Array.Empty<PlayerLoopSystem>();
                foreach (var s in subs) if (s.updateDelegate == tick) return;
                var list = new List<PlayerLoopSystem>(subs);
                list.Insert(0, new PlayerLoopSystem { type = typeof(MotionRunner), updateDelegate = tick });
                phases[i].subSystemList = list.ToArray();
                PlayerLoop.SetPlayerLoop(root);
                if (clock != null) Clock = clock();
                return;
            }
        }

        void Tick()
        {
            Clock = clock != null ? clock() : Clock + Time.fixedDeltaTime;
            for (int i = 0, n = motions.Count; i < n; i++)
            {
                var m = motions[i];
                if (!m.Active || m.Owner != null) continue;
                try { m.SetTime(Clock - m.StartClock); }
                catch (Exception e)
                {
                    if (e != MotionCore.TargetDestroyed) Debug.LogException(e);
                    m.Cancel();
                }
            }
            motions.RemoveAll(m => !m.Active || m.Owner != null);
        }
    }
}
