/*
 * Tracks a component's health and turns incoming damage into change events and one death. Enabling
 * refills health and registers MainCollider in ColliderDamageableLookup, so targeting and trigger
 * code can find it by collider; disabling unregisters it. TakeDamage lowers CurrentHP and then
 * calls Kill, which runs Die only while the component is still enabled. Die disables the component
 * before raising AboutToDie, OnDeath and IKillable.OnDeathStatic.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace JalteRio.ChefKnight {
	public class DamageableMono : MonoBehaviour, IDamageable, IKillable, ILockOnAble {

		public event UnityAction<DamageTakenEvent> DamageTaken;

		public void SetMaxHealth(float maxHealth) {
			MaxHealth = Mathf.Max(1f, maxHealth);
			CurrentHP = MaxHealth;
		}

		private void OnEnable() {
			CurrentHP = MaxHealth;
			ColliderDamageableLookup.Instance.TryRegisterCollider(MainCollider, this);
		}

		private void OnDisable() {
			ColliderDamageableLookup.Instance.UnregisterCollider(MainCollider);
		}

		public void TakeDamage(float amount, Transform source = null, bool isCritical = false) {
			if (CurrentHP <= 0f || amount <= 0f) {
				return;
			}

			float previousHealth = CurrentHP;
			// A positive MaxDamageTakenPerInstance caps each hit: with a cap of 10 and 50 HP, a
			// hit of 25 leaves 40.
			CurrentHP = MaxDamageTakenPerInstance > 0f
				? Mathf.Max(0f, CurrentHP - Mathf.Min(MaxDamageTakenPerInstance, amount))
				: Mathf.Max(0f, CurrentHP - Mathf.Max(0f, amount));
			if (!Mathf.Approximately(previousHealth, CurrentHP)) {
				DamageTaken?.Invoke(new DamageTakenEvent(previousHealth, CurrentHP, MaxHealth, amount, isCritical));
			}
			Kill();
		}


		public void Kill() {
			if (CurrentHP <= 0f && enabled) {
				Die();
			}
		}

		protected virtual void Die() {
			// Disabling first makes any later Kill call do nothing and unregisters the collider.
			enabled = false;

			AboutToDie?.Invoke();
			OnDeath?.Invoke(this);
			IKillable.OnDeathStatic.Invoke(this);
		}

		[field: SerializeField] public Collider2D MainCollider { get; private set; }
		[field: SerializeField] public float MaxHealth { get; protected set; } = 50f;
		[field: SerializeField] public float MaxDamageTakenPerInstance { get; protected set; } = -1f;
		public float CurrentHP { get; private set; }
		public event UnityAction AboutToDie;
		public event UnityAction<IKillable> OnDeath;
		public float LastLockOnTime { get; set; }
	}
}
