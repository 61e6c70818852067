/*
 * Tweens a MinMax by interpolating min and max separately with the motion's progress; for example,
 * (0, 10) to (10, 20) at 0.5 gives (5, 15).
 */
using LitMotion;

namespace JalteRio.Utils.Extensions
{
    public struct MinMaxMotionAdapter : IMotionAdapter<MinMax, NoOptions>
    {
        public MinMax Evaluate(ref MinMax startValue, ref MinMax endValue, ref NoOptions options, in MotionEvaluationContext context)
        {
            float t = (float)context.Progress;
            return new MinMax(startValue.min + (endValue.min - startValue.min) * t, startValue.max + (endValue.max - startValue.max) * t);
        }
    }
}
