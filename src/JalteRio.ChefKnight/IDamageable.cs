/*
 * Contract for damage takers: health values, a main collider and a DamageTaken event; the damage
 * source and crit flag are optional.
 */
using JalteRio.Utils;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public interface IDamageable : IMonoBehaviour
    {
        event UnityAction<DamageTakenEvent> DamageTaken;
        float CurrentHP { get; }
        float MaxHealth { get; }
        Collider2D MainCollider { get; }
        void TakeDamage(float damage, Transform damageSource = null, bool isCrit = false);
    }
}
