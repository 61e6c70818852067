/*
 * Base for trigger hitboxes that damage what they touch. TryDealDamage checks that the component
 * is enabled and that the collider's layer is in damageableLayers. It then resolves an IDamageable
 * from the collider or from ColliderDamageableLookup and skips anything under a
 * BossChestDropFeedback. Finally it applies damage and optional knockback and raises DamageDealt.
 * Player targets take playerDamage; others take enemyDamage unless a runtime override is set.
 */
using System;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight {
	public abstract class DealDamageOnTrigger : MonoBehaviour {
		private const float DefaultKnockbackAmount = 15f;
		/// <summary>
		/// A negative value means no override. SetEnemyDamageOverride clamps to zero or more, so
		/// zero is a real override that deals no damage.
		/// </summary>
		private const float NoEnemyDamageOverride = -1f;

		public event UnityAction<IDamageable> DamageDealt;

		public bool TryDealDamage(Collider2D other) {
			return TryDealDamage(other, out _);
		}

		public bool TryDealDamage(Collider2D other, out IDamageable damageable) {
			damageable = null;
			if (!enabled || !CanDamage(other))
				return false;

			if (!TryResolveDamageable(other, out damageable))
				return false;

			if (IsEndLevelChest(damageable))
				return false;

			// The hitbox's own transform is passed as the damage source.
			damageable.TakeDamage(GetDamage(damageable, other), transform);
			TryApplyKnockback(damageable);
			DamageDealt?.Invoke(damageable);

			return true;
		}

		public void SetEnemyDamageOverride(float value) {
			_enemyDamageOverride = Mathf.Max(0f, value);
		}

		public void ClearEnemyDamageOverride() {
			_enemyDamageOverride = NoEnemyDamageOverride;
		}

		public bool CanDamage(Collider2D other) {
			return other && damageableLayers.Contains(other.gameObject.layer);
		}

		private static bool IsEndLevelChest(IDamageable damageable) {
			return damageable is Component component && component.GetComponentInParent<BossChestDropFeedback>() != null;
		}

		public bool TryResolveDamageable(Collider2D other, out IDamageable damageable) {
			// A component on the collider's own object takes priority over the lookup, which maps
			// colliders registered by damageables.
			if (other.TryGetComponent(out damageable)) {
				return true;
			}

			var lookup = ColliderDamageableLookup.Instance;
			return lookup && lookup.TryGetValue(other, out damageable);
		}

		private float GetDamage(IDamageable damageable, Collider2D hitCollider) {
			if (IsPlayerTarget(damageable, hitCollider)) {
				return playerDamage;
			}

			return _enemyDamageOverride >= 0f ? _enemyDamageOverride : enemyDamage;
		}

		private static bool IsPlayerTarget(IDamageable damageable, Collider2D hitCollider) {
			// A hit also counts as the player's when PlayerManager.Instance owns the collider,
			// even if the resolved damageable is another type.
			return damageable is PlayerManager ||
			       (PlayerManager.Instance && PlayerManager.Instance.IsPlayerCollider(hitCollider));
		}

		private void TryApplyKnockback(IDamageable damageable) {
			// Knockback needs the flag, a positive amount, and a target that is both
			// IKnockbackAble and a Component, because its transform sets the direction.
			if (!applyKnockback || knockbackAmount <= 0f || damageable is not IKnockbackAble knockbackAble)
			{
				return;
			}

			var component = damageable as Component;
			if (component is null)
			{
				return;
			}

			Vector2 knockbackDirection = GetKnockbackDirection(component.transform);
			knockbackAble.TakeKnockback(knockbackAmount, knockbackDirection.normalized);
		}

		private Vector2 GetKnockbackDirection(Transform target) {
			return knockbackDirectionMode switch
			{
				KnockbackDirectionMode.PerpendicularToSourceForwardNearestSide => GetPerpendicularNearestSideDirection(target),
				_ => GetAwayFromSourceDirection(target)
			};
		}

		private Vector2 GetAwayFromSourceDirection(Transform target) {
			Vector2 direction = (Vector2)(target.position - transform.position);
			// If the source and target overlap, the source's right axis is used so the push is
			// never a zero vector.
			if (direction.sqrMagnitude <= Mathf.Epsilon)
			{
				direction = transform.right;
			}

			return direction;
		}

		private Vector2 GetPerpendicularNearestSideDirection(Transform target) {
			// Pushes along the source's up axis toward whichever side the target lies on. A target
			// level with the source is pushed along +up.
			Vector2 forward = transform.up;
			Vector2 targetDirection = (Vector2)(target.position - transform.position);
			float sideDot = Vector2.Dot(targetDirection, forward);

			if (Mathf.Approximately(sideDot, 0f))
			{
				return forward;
			}

			return sideDot > 0f ? forward : -forward;
		}

		[SerializeField] protected LayerMask damageableLayers;
		[SerializeField] private bool applyKnockback = true;
		[SerializeField] private float knockbackAmount = DefaultKnockbackAmount;
		[FormerlySerializedAs("_defaultDamageDealt")]
		[FormerlySerializedAs("damageDealt")]
		[SerializeField] private float playerDamage = 1f;
		[SerializeField] private float enemyDamage = 1f;
		[SerializeField] private KnockbackDirectionMode knockbackDirectionMode = KnockbackDirectionMode.AwayFromSource;
		private float _enemyDamageOverride = NoEnemyDamageOverride;

		private enum KnockbackDirectionMode {
			AwayFromSource,
			PerpendicularToSourceForwardNearestSide,
		}
	}
}
