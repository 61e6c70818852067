// Stand-in for LitMotion's value adapters (IMotionAdapter and LitMotion.Adapters): interpolate each value type by the eased progress.
using System;
using UnityEngine;

namespace LitMotion
{
    public struct MotionEvaluationContext
    {
        public double Progress;
    }

    public interface IMotionAdapter<TValue, TOptions> where TValue : struct where TOptions : struct, IMotionOptions
    {
        TValue Evaluate(ref TValue startValue, ref TValue endValue, ref TOptions options, in MotionEvaluationContext context);
    }
}

namespace LitMotion.Adapters
{
    public struct FloatMotionAdapter : IMotionAdapter<float, NoOptions>
    {
        public float Evaluate(ref float startValue, ref float endValue, ref NoOptions options, in MotionEvaluationContext context)
            => startValue + (endValue - startValue) * (float)context.Progress;
    }

    public struct IntMotionAdapter : IMotionAdapter<int, IntegerOptions>
    {
        /// <summary>
        /// The options are ignored and Math.Round rounds halves to even. LitMotion's IntegerOptions
        /// carry a rounding mode that chooses how the value is rounded.
        /// </summary>
        public int Evaluate(ref int startValue, ref int endValue, ref IntegerOptions options, in MotionEvaluationContext context)
            => (int)Math.Round(startValue + (endValue - startValue) * context.Progress);
    }

    public struct Vector2MotionAdapter : IMotionAdapter<Vector2, NoOptions>
    {
        public Vector2 Evaluate(ref Vector2 startValue, ref Vector2 endValue, ref NoOptions options, in MotionEvaluationContext context)
            => startValue + (endValue - startValue) * (float)context.Progress;
    }

    public struct Vector3MotionAdapter : IMotionAdapter<Vector3, NoOptions>
    {
        public Vector3 Evaluate(ref Vector3 startValue, ref Vector3 endValue, ref NoOptions options, in MotionEvaluationContext context)
            => startValue + (endValue - startValue) * (float)context.Progress;
    }

    public struct ColorMotionAdapter : IMotionAdapter<Color, NoOptions>
    {
        public Color Evaluate(ref Color startValue, ref Color endValue, ref NoOptions options, in MotionEvaluationContext context)
        {
            float t = (float)context.Progress;
            return new Color(startValue.r + (endValue.r - startValue.r) * t, startValue.g + (endValue.g - startValue.g) * t,
                startValue.b + (endValue.b - startValue.b) * t, startValue.a + (endValue.a - startValue.a) * t);
        }
    }
}
