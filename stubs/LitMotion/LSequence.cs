// Stand-in for LitMotion's sequences (LSequence, MotionSequenceBuilder): runs bound motions at their positions on one timeline.
using System;
using System.Collections.Generic;

namespace LitMotion
{
    public static class LSequence
    {
        public static MotionSequenceBuilder Create() => new(new MotionSequence());
    }

    /// <summary>
    /// This stub's builder has only Append and Insert; LitMotion's MotionSequenceBuilder also
    /// offers Join and other steps.
    /// </summary>
    public readonly struct MotionSequenceBuilder
    {
        readonly MotionSequence sequence;
        internal MotionSequenceBuilder(MotionSequence sequence) => this.sequence = sequence;

        MotionSequence Open() => sequence is { Started: false } ? sequence : throw new InvalidOperationException("The sequence is not created by LSequence.Create or is already running.");

        public MotionSequenceBuilder Append(MotionHandle handle) => Insert(Open().Duration, handle);

        public MotionSequenceBuilder Insert(float position, MotionHandle handle)
        {
            var s = Open();
            var m = handle.Motion;
            if (m == null || !m.Active || m.Owner != null) throw new ArgumentException("The motion is not active or already belongs to a sequence.");
            m.Owner = s;
            s.Runner ??= m.Runner;
            s.Items.Add((position, m));
            s.Duration = Math.Max(s.Duration, position + m.TotalDuration);
            return this;
        }

        // The sequence runs on the scheduler of its first motion.
        public MotionHandle Run()
        {
            var s = Open();
            s.Started = true;
            (s.Runner ??= MotionRunner.Update).Add(s);
            return new MotionHandle(s);
        }
    }

    internal sealed class MotionSequence : MotionCore
    {
        internal readonly List<(float position, MotionCore motion)> Items = new();

        internal override void ApplyProgress(float t)
        {
            double time = (double)t * Duration;
            foreach (var (position, motion) in Items)
                if (time >= position) motion.SetTime(time - position);
        }

        internal override void Complete()
        {
            if (!Active) return;
            Guard(() => ApplyProgress(1f));
            foreach (var (_, motion) in Items) motion.Complete();
            base.Complete();
        }

        internal override void Cancel()
        {
            if (!Active) return;
            foreach (var (_, motion) in Items) motion.Cancel();
            base.Cancel();
        }
    }
}
