/*
 * Moves a transform along an arc: x slides linearly from start to end while y rises to a peak and
 * then falls, using three float motions in one LitMotion sequence. MoveArc builds a new sequence
 * at time zero and runs it. InsertArc adds the same three motions to a caller's sequence at a
 * given offset. The x and y helpers bind to local position when relative is true and to world
 * position otherwise.
 */
using LitMotion;
using LitMotion.Adapters;
using LitMotion.Extensions;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public static class Arc
    {
        public static MotionHandle MoveArc(this Transform bindTo, Vector2 startPos, Vector2 endPos, float duration, float riseRelative = 0.5f, float riseHeight = 2.0f, Ease riseEaseY = Ease.OutQuad, Ease fallEaseY = Ease.InQuad, bool relative = false)
        {
            return LSequence.Create().InsertArc(0.0f, bindTo, startPos, endPos, duration, riseRelative, riseHeight, riseEaseY, fallEaseY, relative).Run();
        }

        public static MotionSequenceBuilder InsertArc(this MotionSequenceBuilder sequence, float position, Transform bindTo, Vector2 startPos, Vector2 endPos, float duration, float riseRelative = 0.5f, float riseHeight = 2.0f, Ease riseEaseY = Ease.OutQuad, Ease fallEaseY = Ease.InQuad, bool relative = false)
        {
            // The rise and fall split the total duration. For example, duration 2 with
            // riseRelative 0.25 gives a 0.5 rise and a 1.5 fall.
            var riseDuration = duration * riseRelative;
            var fallDuration = duration * (1f - riseRelative);
            // The peak is absolute, not an offset from the start. With start y 1, end y 3 and
            // riseHeight 2, the peak is 5.
            riseHeight += math.max(startPos.y, endPos.y);

            sequence.Insert(position, LMotion.Create(startPos.x, endPos.x, duration).WithEase(Ease.Linear).BindToX(bindTo, relative));
            sequence.Insert(position, LMotion.Create(startPos.y, riseHeight, riseDuration).WithEase(riseEaseY).BindToY(bindTo, relative));
            // The fall begins exactly when the rise ends. Immediate bind is off so that creating
            // it does not write the peak y to the transform before the rise has run.
            sequence.Insert(position + riseDuration, LMotion.Create(riseHeight, endPos.y, fallDuration).WithEase(fallEaseY).WithImmediateBind(false).BindToY(bindTo, relative));

            return sequence;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static MotionHandle BindToX(this MotionBuilder<float, NoOptions, FloatMotionAdapter> builder, Transform bindTo, bool relative)
        {
            return relative ? builder.BindToLocalPositionX(bindTo) : builder.BindToPositionX(bindTo);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static MotionHandle BindToY(this MotionBuilder<float, NoOptions, FloatMotionAdapter> builder, Transform bindTo, bool relative)
        {
            return relative ? builder.BindToLocalPositionY(bindTo) : builder.BindToPositionY(bindTo);
        }
    }
}
