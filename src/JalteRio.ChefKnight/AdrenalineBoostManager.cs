/*
 * Runs a timed boost that raises attack range and attack speed multipliers while it is active.
 * Activate starts the countdown, FixedUpdate decreases it using run time, and Deactivate ends the
 * boost when time runs out or a run starts or ends. Each change is sent to listeners through the
 * static OnStateChanged event.
 */
using System;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
namespace JalteRio.ChefKnight
{
    public class AdrenalineBoostManager : MonoBehaviour
    {
        /// <summary>
        /// Zero or less means no countdown is running, so FixedUpdate does nothing.
        /// </summary>
        float _remainingTime;

        public bool IsActive { get; private set; }

        public float RemainingTime => _remainingTime;

        public float BaseAttackRangeMultiplier => GetActiveMultiplier(PlayerStatsManager.Instance ? PlayerStatsManager.Instance.Stats.adrenaline.adrenalineBoostAttackRangeMultiplier : 1f);

        public float AttackSpeedMultiplier => GetActiveMultiplier(PlayerStatsManager.Instance ? PlayerStatsManager.Instance.Stats.adrenaline.adrenalineBoostAttackSpeedMultiplier : 1f);

        /// <summary>
        /// While active, a configured value below 1 is raised to 1 (0.8 becomes 1), so the boost
        /// never weakens the player.
        /// </summary>
        float GetActiveMultiplier(float boostMultiplier) => IsActive ? Mathf.Max(1f, boostMultiplier) : 1f;

        public static event Action<StateChangedEvent> OnStateChanged;

        void OnEnable()
        {
            RunManager.OnRunStarted += Deactivate;
            RunManager.OnRunEnded += Deactivate;
        }

        void OnDisable()
        {
            RunManager.OnRunStarted -= Deactivate;
            RunManager.OnRunEnded -= Deactivate;
        }

        public void Activate(float duration)
        {
            // A new activation replaces the remaining time rather than adding to it.
            if (duration <= 0f) return;

            IsActive = true;
            _remainingTime = duration;
            RaiseStateChanged();
        }

        void FixedUpdate()
        {
            if (_remainingTime <= 0f) return;

            _remainingTime -= RunTime.FixedDeltaTime;
            if (_remainingTime <= 0f) Deactivate();
        }

        void Deactivate()
        {
            // Run start and run end both call this, so the guard stops a duplicate event when
            // nothing is running.
            if (!IsActive && _remainingTime <= 0f) return;

            _remainingTime = 0f;
            IsActive = false;
            RaiseStateChanged();
        }

        void RaiseStateChanged() => OnStateChanged?.Invoke(new StateChangedEvent(IsActive, _remainingTime));

        public readonly struct StateChangedEvent
        {
            public StateChangedEvent(bool isActive, float remainingTime)
            {
                IsActive = isActive;
                RemainingTime = remainingTime;
            }
            public bool IsActive { get; }
            public float RemainingTime { get; }
        }

    }
}
