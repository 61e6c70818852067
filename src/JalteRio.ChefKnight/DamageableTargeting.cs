/*
 * Picks damageable targets from every collider registered in ColliderDamageableLookup, skipping
 * PlayerManager and anything dead, disabled, excluded or outside a layer mask.
 * CollectNonPlayerTargetsNonAlloc fills a set the caller owns. Both public
 * TryGetHighestHealthTargetInRange variants lead into one private search that keeps the in-range
 * target with the most CurrentHP, taking the nearer one on ties. When the lookup instance is
 * absent, they return an empty set or false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.ChefKnight {
	public static class DamageableTargeting {
		public static void CollectNonPlayerTargetsNonAlloc(
			HashSet<IDamageable> targets,
			IDamageable exclude = null,
			LayerMask? layers = null) {
			// The set is cleared first, so it holds only this call's results even when the lookup
			// is missing.
			targets.Clear();

			var lookup = ColliderDamageableLookup.Instance;
			if (lookup == null) {
				return;
			}

			foreach (KeyValuePair<Collider2D, IDamageable> pair in lookup) {
				Collider2D collider = pair.Key;
				IDamageable candidate = pair.Value;

				if (!IsValidTarget(candidate, collider, exclude, excludedTargets: null, layers)) {
					continue;
				}

				targets.Add(candidate);
			}
		}

		public static bool TryGetHighestHealthTargetInRange(
			Vector2 origin,
			float distanceLimit,
			LayerMask layers,
			out IDamageable target,
			IDamageable exclude = null) {
			return TryGetHighestHealthTargetInRange(origin, distanceLimit, layers, out target, exclude, null);
		}

		public static bool TryGetHighestHealthTargetInRangeExcluding(
			Vector2 origin,
			float distanceLimit,
			LayerMask layers,
			out IDamageable target,
			IReadOnlyCollection<IDamageable> excludedTargets) {
			return TryGetHighestHealthTargetInRange(origin, distanceLimit, layers, out target, null, excludedTargets);
		}

		private static bool TryGetHighestHealthTargetInRange(
			Vector2 origin,
			float distanceLimit,
			LayerMask layers,
			out IDamageable target,
			IDamageable exclude,
			IReadOnlyCollection<IDamageable> excludedTargets) {
			target = null;

			var lookup = ColliderDamageableLookup.Instance;
			if (lookup == null) {
				return false;
			}

			float maxDistanceSqr = distanceLimit * distanceLimit;
			// MinValue lets the first valid candidate win. After that, equal health wins only if
			// nearer, so of two 30 HP targets at squared distances 4 and 1, the one at 1 is kept.
			float bestHealth = float.MinValue;
			float bestDistanceSqr = float.MaxValue;
			ConsideredTargets.Clear();

			foreach (KeyValuePair<Collider2D, IDamageable> pair in lookup) {
				Collider2D collider = pair.Key;
				IDamageable candidate = pair.Value;

				if (!IsValidTarget(candidate, collider, exclude, excludedTargets, layers)) {
					continue;
				}

				// Distance is measured to the collider's nearest point rather than its center, and
				// compared squared.
				float distanceSqr = (collider.ClosestPoint(origin) - origin).sqrMagnitude;
				if (distanceSqr > maxDistanceSqr) {
					continue;
				}

				// One damageable may own several colliders, and only its first in-range collider
				// counts. The set is shared static state, so it is cleared before and after each
				// search.
				if (!ConsideredTargets.Add(candidate)) {
					continue;
				}

				float candidateHealth = candidate.CurrentHP;
				if (candidateHealth < bestHealth) {
					continue;
				}

				if (candidateHealth > bestHealth || distanceSqr < bestDistanceSqr) {
					target = candidate;
					bestHealth = candidateHealth;
					bestDistanceSqr = distanceSqr;
				}
			}

			ConsideredTargets.Clear();
			return target != null;
		}

		private static bool IsValidTarget(
			IDamageable candidate,
			Collider2D collider,
			IDamageable exclude,
			IReadOnlyCollection<IDamageable> excludedTargets,
			LayerMask? layers) {
			if (candidate == null || ReferenceEquals(candidate, exclude) || !candidate.enabled || candidate.CurrentHP <= 0f) {
				return false;
			}

			if (ContainsTarget(excludedTargets, candidate)) {
				return false;
			}

			if (candidate is PlayerManager) {
				return false;
			}

			if (collider == null || !collider.enabled) {
				return false;
			}

			// Tests the collider's layer bit in the mask, so layer 8 needs bit 256 set. A null
			// mask accepts every layer.
			if (layers.HasValue && (layers.Value.value & (1 << collider.gameObject.layer)) == 0) {
				return false;
			}

			return true;
		}

		private static bool ContainsTarget(IReadOnlyCollection<IDamageable> targets, IDamageable candidate) {
			if (targets == null) {
				return false;
			}

			foreach (IDamageable target in targets) {
				if (ReferenceEquals(target, candidate)) {
					return true;
				}
			}

			return false;
		}

		private static readonly HashSet<IDamageable> ConsideredTargets = new HashSet<IDamageable>();
	}
}
