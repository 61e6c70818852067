// Stand-in for MoreMountains.Feedbacks MMF_Player and MMF_Feedback (Feel): a player initializes and plays its list of feedbacks, and is playing until its total duration has passed on the engine frames.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public class MMF_Player : MonoBehaviour
    {
        // The feedbacks as the inspector lists them (set by the host).
        public List<MMF_Feedback> FeedbacksList = new();

        // Feel's "Play on Start" initialization setting.
        public bool AutoPlayOnStart;

        bool _initialized;
        float _playTime;
        readonly List<MMF_Feedback> _delayed = new();

        public bool IsPlaying { get; protected set; }

        public float TotalDuration
        {
            get
            {
                float total = 0f;
                foreach (var feedback in FeedbacksList)
                    if (feedback != null && feedback.Active) total = Mathf.Max(total, feedback.Timing.InitialDelay + feedback.FeedbackDuration);
                return total;
            }
        }

        protected virtual void Start()
        {
            if (!_initialized) Initialization();
            if (AutoPlayOnStart) PlayFeedbacks();
        }

        protected virtual void OnDestroy() { }

        public virtual void Initialization(bool forceInitIfPlaying = false)
        {
            if (IsPlaying && !forceInitIfPlaying) return;
            _initialized = true;
            foreach (var feedback in FeedbacksList) feedback?.Initialization(this);
        }

        public virtual void RefreshCache() => Initialization(true);

        public virtual void PlayFeedbacks()
        {
            if (!_initialized) Initialization();
            IsPlaying = true;
            _playTime = 0f;
            var position = transform.position;
            _delayed.Clear();
            foreach (var feedback in FeedbacksList.ToArray())
                if (feedback != null && feedback.Active)
                {
                    if (feedback.Timing.InitialDelay > 0f) _delayed.Add(feedback);
                    else feedback.Play(position, 1f);
                }
            if (TotalDuration <= 0f) IsPlaying = false;
        }

        public virtual void StopFeedbacks()
        {
            IsPlaying = false;
            _delayed.Clear();
        }

        // No feedback here holds the sequence (Feel's pauses and holding pauses), so there is nothing to resume.
        public virtual void ResumeFeedbacks() { }

        // The stand-in feedbacks change no values that would need restoring.
        public virtual void RestoreInitialValues() { }

        public virtual List<T> GetFeedbacksOfType<T>() where T : MMF_Feedback
        {
            var found = new List<T>();
            foreach (var feedback in FeedbacksList) if (feedback is T t) found.Add(t);
            return found;
        }

        protected virtual void Update()
        {
            if (!IsPlaying) return;
            _playTime += Time.deltaTime;
            foreach (var feedback in _delayed.ToArray())
                if (_playTime >= feedback.Timing.InitialDelay) { _delayed.Remove(feedback); feedback.Play(transform.position, 1f); }
            if (_playTime >= TotalDuration) IsPlaying = false;
        }
    }

    [Serializable]
    public abstract class MMF_Feedback
    {
        public bool Active = true;
        public MMFeedbackTiming Timing = new();

        // Seconds this feedback lasts once played (from the inspector; set by the host).
        public virtual float FeedbackDuration { get; set; }

        internal void Initialization(MMF_Player owner) => CustomInitialization(owner);
        internal void Play(Vector3 position, float feedbacksIntensity) => CustomPlayFeedback(position, feedbacksIntensity);

        protected virtual void CustomInitialization(MMF_Player owner) { }
        protected abstract void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f);
    }

    [Serializable]
    public class MMFeedbackTiming
    {
        public float InitialDelay;
    }

    // Feel's Destroy feedback: destroys its target object when played.
    [Serializable]
    public class MMF_Destroy : MMF_Feedback
    {
        public GameObject TargetGameObject;

        protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f) => UnityEngine.Object.Destroy(TargetGameObject);
    }

    [Serializable]
    public class MMF_SpriteRenderer : MMF_Feedback
    {
        public SpriteRenderer BoundSpriteRenderer;

        // Rendering: the sprite's colour and flicker are not played.
        protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f) { }
    }

    // Inspector attributes: Feel's editor reads them; nothing here does.
    [AttributeUsage(AttributeTargets.Class)]
    public class FeedbackPathAttribute : Attribute
    {
        public FeedbackPathAttribute(string path) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FeedbackHelpAttribute : Attribute
    {
        public FeedbackHelpAttribute(string helpText) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MMFInspectorGroupAttribute : Attribute
    {
        public MMFInspectorGroupAttribute(string groupName, bool closedByDefault, int groupColorIndex) { }
    }
}
