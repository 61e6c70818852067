/*
 * Deals damage once each time a collider enters this trigger.
 */
using UnityEngine;

namespace JalteRio.ChefKnight {

	public class DealDamageOnTriggerEnter : DealDamageOnTrigger {
		private void OnTriggerEnter2D(Collider2D other) {
			TryDealDamage(other);
		}
	}
}
