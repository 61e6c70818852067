using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public partial class PlayerHealthManager : MonoBehaviour
    {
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
            if (_iFramesTimer > 0)
                _iFramesTimer -= Time.deltaTime;
        }

        public void SetInvincible(float duration)
        {
            _iFramesTimer = duration;
        }

        private void OnStatsChanged()
        {
            SyncToCurrentStats(false);
        }
        

        public void Die()
        {
            if (isDead) return;
            isDead = true;
            _onDeathFeedback.PlayFeedbacks();
            OnPlayerDeath?.Invoke();
        }
    }
}
