/*
 * Deals damage on every physics step while a collider stays inside this trigger.
 */
using UnityEngine;

namespace JalteRio.ChefKnight {

	public class DealDamageOnTriggerStay : DealDamageOnTrigger {
		private void OnTriggerStay2D(Collider2D other) {
			TryDealDamage(other);
		}
	}
}
