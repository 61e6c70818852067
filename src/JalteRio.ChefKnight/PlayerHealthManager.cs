/*
 * Tracks the player's integer health, a countdown of invincibility time after hits, and a dead
 * flag, and announces every change through static events. Start fills health to the max from
 * PlayerStatsManager; later stat changes only clamp health down to a lower max. TakeDamage rounds
 * damage up, starts invincibility, plays feedback, raises events and calls Die when health hits
 * zero. RestoreHealth heals up to the max, and Die runs only once until a refill clears the dead
 * flag.
 */
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class PlayerHealthManager : MonoBehaviour
    {
        /// <summary>
        /// Invincible while time remains on the countdown started by SetInvincible.
        /// </summary>
        public bool IsInvincible => _iFramesTimer > 0;
        public int CurrentHealth => _currentHealth;
        [SerializeField] private MMF_Player _onDamageFeedback;
        [SerializeField] private MMF_Player _onDeathFeedback;
        private float _iFramesTimer;
        private bool isDead;
        private int _currentHealth;

        public static event UnityAction OnDamageTaken;
        public static event UnityAction OnHealthRestored;
        public static event UnityAction OnHealthChanged;
        public static event UnityAction OnPlayerDeath;

        private void OnEnable()
        {
            PlayerStatsManager.OnStatsChanged += OnStatsChanged;
        }

        private void OnDisable()
        {
            PlayerStatsManager.OnStatsChanged -= OnStatsChanged;
        }

        private void Update()
        {
            // The timer may end slightly below zero, which still counts as not invincible.
            if (_iFramesTimer > 0)
                _iFramesTimer -= Time.deltaTime;
        }

        public void SetInvincible(float duration)
        {
            // Overwrites any remaining time rather than adding to it or keeping the longer of the
            // two.
            _iFramesTimer = duration;
        }

        private void OnStatsChanged()
        {
            SyncToCurrentStats(false);
        }
        

        /// <summary>
        /// Falls back to current health when there is no stats manager, so clamping changes nothing
        /// and healing has no room.
        /// </summary>
        private int MaxHealth => PlayerStatsManager.Instance ? PlayerStatsManager.Instance.Stats.player.health : _currentHealth;

        private void Start()
        {
            SyncToCurrentStats(true);
        }

        // Refills to the stat's maximum on a fresh start; otherwise only clamps to a changed maximum.
        private void SyncToCurrentStats(bool refill)
        {
            int maxHealth = MaxHealth;
            // With max 5 and health 7, a stats change gives 5; health 3 stays 3 because a stats
            // change never heals.
            _currentHealth = refill ? maxHealth : Mathf.Min(_currentHealth, maxHealth);
            if (refill) isDead = false;
            OnHealthChanged?.Invoke();
        }

        public void TakeDamage(float amount)
        {
            // Dead, invincible, or zero or negative damage is ignored with no feedback or events.
            if (isDead || IsInvincible || amount <= 0f) return;

            // Fractions round up, so 0.2 damage costs 1 and 1.5 costs 2; health never goes below
            // zero.
            _currentHealth = Mathf.Max(0, _currentHealth - Mathf.CeilToInt(amount));
            // Without a stats manager, no invincibility starts after a hit.
            if (PlayerStatsManager.Instance)
                SetInvincible(PlayerStatsManager.Instance.Stats.player.iFramesDuration);
            _onDamageFeedback.PlayFeedbacks();
            OnDamageTaken?.Invoke();
            OnHealthChanged?.Invoke();

            if (_currentHealth <= 0) Die();
        }

        public void RestoreHealth(int amount)
        {
            if (isDead || amount <= 0) return;

            // With max 5, health 4 and amount 3, health becomes 5.
            int restoredHealth = Mathf.Min(MaxHealth, _currentHealth + amount);
            // Already at max: nothing changes and no events fire.
            if (restoredHealth <= _currentHealth) return;

            _currentHealth = restoredHealth;
            OnHealthRestored?.Invoke();
            OnHealthChanged?.Invoke();
        }


        public void Die()
        {
            // Guards against playing death feedback or raising the death event twice.
            if (isDead) return;
            isDead = true;
            _onDeathFeedback.PlayFeedbacks();
            OnPlayerDeath?.Invoke();
        }
    }
}
