// Stand-in for LitMotion (LMotion, MotionBuilder, Ease, LoopType, options, SerializableMotionSettings): builds motions that interpolate from a start to an end value over time.
using System;
using LitMotion.Adapters;
using UnityEngine;

namespace LitMotion
{
    public enum Ease
    {
        Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, OutCubic, OutQuart, OutExpo, InBack, OutBack
    }

    public enum LoopType { Restart, Yoyo }

    public enum CancelBehavior { Cancel, Complete }

    public interface IMotionOptions { }

    public struct NoOptions : IMotionOptions { }

    public struct IntegerOptions : IMotionOptions { }

    public static class LMotion
    {
        public static MotionBuilder<float, NoOptions, FloatMotionAdapter> Create(float from, float to, float duration) => Create<float, NoOptions, FloatMotionAdapter>(from, to, duration);
        public static MotionBuilder<int, IntegerOptions, IntMotionAdapter> Create(int from, int to, float duration) => Create<int, IntegerOptions, IntMotionAdapter>(from, to, duration);
        public static MotionBuilder<Vector2, NoOptions, Vector2MotionAdapter> Create(Vector2 from, Vector2 to, float duration) => Create<Vector2, NoOptions, Vector2MotionAdapter>(from, to, duration);
        public static MotionBuilder<Vector3, NoOptions, Vector3MotionAdapter> Create(Vector3 from, Vector3 to, float duration) => Create<Vector3, NoOptions, Vector3MotionAdapter>(from, to, duration);
        public static MotionBuilder<Color, NoOptions, ColorMotionAdapter> Create(Color from, Color to, float duration) => Create<Color, NoOptions, ColorMotionAdapter>(from, to, duration);
        public static MotionBuilder<float, NoOptions, FloatMotionAdapter> Create(SerializableMotionSettings<float, NoOptions> settings) => Create<float, NoOptions, FloatMotionAdapter>(settings);
        public static MotionBuilder<Vector2, NoOptions, Vector2MotionAdapter> Create(SerializableMotionSettings<Vector2, NoOptions> settings) => Create<Vector2, NoOptions, Vector2MotionAdapter>(settings);

        public static MotionBuilder<TValue, TOptions, TAdapter> Create<TValue, TOptions, TAdapter>(in TValue from, in TValue to, float duration)
            where TValue : struct where TOptions : struct, IMotionOptions where TAdapter : struct, IMotionAdapter<TValue, TOptions>
            => new(new Motion<TValue, TOptions, TAdapter> { From = from, To = to, Duration = duration });

        public static MotionBuilder<TValue, TOptions, TAdapter> Create<TValue, TOptions, TAdapter>(SerializableMotionSettings<TValue, TOptions> settings)
            where TValue : struct where TOptions : struct, IMotionOptions where TAdapter : struct, IMotionAdapter<TValue, TOptions>
            => Create<TValue, TOptions, TAdapter>(settings.StartValue, settings.EndValue, settings.Duration)
                .WithEase(settings.Ease).WithDelay(settings.Delay).WithLoops(settings.Loops, settings.LoopType);
    }

    // The builder is a handle on one motion that is not started yet; Bind or RunWithoutBinding starts it.
    public readonly struct MotionBuilder<TValue, TOptions, TAdapter>
        where TValue : struct where TOptions : struct, IMotionOptions where TAdapter : struct, IMotionAdapter<TValue, TOptions>
    {
        readonly Motion<TValue, TOptions, TAdapter> motion;
        internal MotionBuilder(Motion<TValue, TOptions, TAdapter> motion) => this.motion = motion;

        Motion<TValue, TOptions, TAdapter> Open() => motion ?? throw new InvalidOperationException("MotionBuilder is not created by LMotion.Create or is already bound.");

        public MotionBuilder<TValue, TOptions, TAdapter> WithEase(Ease ease) { var m = Open(); m.Ease = ease; m.Curve = null; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithEase(AnimationCurve animationCurve) { Open().Curve = animationCurve; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithDelay(float delay) { Open().Delay = delay; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithLoops(int loops, LoopType loopType = LoopType.Restart) { var m = Open(); m.Loops = loops; m.LoopType = loopType; return this; }
        /// <summary>
        /// The scheduler is cast to MotionRunner, so any other IMotionScheduler throws
        /// InvalidCastException, unlike LitMotion, which accepts any scheduler.
        /// </summary>
        public MotionBuilder<TValue, TOptions, TAdapter> WithScheduler(IMotionScheduler scheduler) { Open().Runner = (MotionRunner)scheduler; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithOnComplete(Action callback) { Open().OnComplete += callback; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithImmediateBind(bool immediateBind) { Open().ImmediateBind = immediateBind; return this; }

        public MotionHandle Bind(Action<TValue> action) => Start(action);

        public MotionHandle Bind<TState>(TState state, Action<TValue, TState> action) where TState : class
        {
            if (state is UnityEngine.Object unityObject)
                return Start(value => { if (unityObject) action(value, state); else throw MotionCore.TargetDestroyed; });
            return Start(value => action(value, state));
        }

        public MotionHandle RunWithoutBinding() => Start(null);

        MotionHandle Start(Action<TValue> binder)
        {
            var m = Open();
            if (m.Started) throw new InvalidOperationException("This MotionBuilder has already been bound.");
            m.Binder = binder;
            m.Started = true;
            if (m.ImmediateBind) m.ApplyProgress(0f);
            (m.Runner ??= MotionRunner.Update).Add(m);
            return new MotionHandle(m);
        }
    }

    [Serializable]
    public class SerializableMotionSettings<TValue, TOptions> where TValue : struct where TOptions : struct, IMotionOptions
    {
        [SerializeField] TValue startValue;
        [SerializeField] TValue endValue;
        [SerializeField] float duration = 1f;
        [SerializeField] Ease ease;
        [SerializeField] float delay;
        [SerializeField] int loops = 1;
        [SerializeField] LoopType loopType;

        public TValue StartValue { get => startValue; init => startValue = value; }
        public TValue EndValue { get => endValue; init => endValue = value; }
        public float Duration { get => duration; init => duration = value; }
        public Ease Ease { get => ease; init => ease = value; }
        public float Delay { get => delay; init => delay = value; }
        public int Loops { get => loops; init => loops = value; }
        public LoopType LoopType { get => loopType; init => loopType = value; }
    }

    // The standard easing curves (Robert Penner's equations), t in [0, 1].
    internal static class EaseUtility
    {
        const float C1 = 1.70158f, C3 = C1 + 1f;

        internal static float Evaluate(float t, Ease ease) => ease switch
        {
            Ease.InSine => 1f - MathF.Cos(t * MathF.PI / 2f),
            Ease.OutSine => MathF.Sin(t * MathF.PI / 2f),
            Ease.InOutSine => -(MathF.Cos(MathF.PI * t) - 1f) / 2f,
            Ease.InQuad => t * t,
            Ease.OutQuad => 1f - (1f - t) * (1f - t),
            Ease.InOutQuad => t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f,
            Ease.OutCubic => 1f - MathF.Pow(1f - t, 3f),
            Ease.OutQuart => 1f - MathF.Pow(1f - t, 4f),
            Ease.OutExpo => t == 1f ? 1f : 1f - MathF.Pow(2f, -10f * t),
            Ease.InBack => C3 * t * t * t - C1 * t * t,
            Ease.OutBack => 1f + C3 * MathF.Pow(t - 1f, 3f) + C1 * MathF.Pow(t - 1f, 2f),
            _ => t,
        };
    }
}
