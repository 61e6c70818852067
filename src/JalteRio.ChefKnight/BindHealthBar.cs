/*
 * Hands the linked damageable to a pooled enemy health bar the first time it takes non-lethal
 * damage, then stops listening.
 */
using JalteRio.ChefKnight.UI;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class BindHealthBar : MonoBehaviour
    {
        [SerializeField] private MonoBehaviour _damageable;

        void OnEnable()
        {
            (_damageable as IDamageable).DamageTaken += OnDamageTaken;
        }

        void OnDisable()
        {
            (_damageable as IDamageable).DamageTaken -= OnDamageTaken;
        }

        private void OnDamageTaken(DamageTakenEvent damageEvent)
        {
            // Lethal hits and an empty pool are ignored; in the pool case the subscription stays,
            // so the next hit tries again.
            if (damageEvent.current <= 0 ||
                !EnemyHealthBarPool.Instance.TryGet(out EnemyHealthBar enemyHealthBar))
            {
                return;
            }
            (_damageable as IDamageable).DamageTaken -= OnDamageTaken;
            enemyHealthBar.View = _damageable as IDamageable;
        }
    }
}
