/*
 * Turns the listed behaviours off when the referenced killable is about to die, and back on
 * whenever this component is enabled, which also subscribes to AboutToDie.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight {
	public class DisableOnDeath : MonoBehaviour {
		[SerializeField] private MonoBehaviour _killable;
		[SerializeField] private Behaviour[] _toDisable;

		private void OnEnable() {
			(_killable as IKillable).AboutToDie += OnDeath;
			Array.ForEach(_toDisable, t => t.enabled = true);
		}

		private void OnDisable() {
			(_killable as IKillable).AboutToDie -= OnDeath;
		}

		private void OnDeath() {
			if (_toDisable.Length == 0) {
				return;
			}

			Array.ForEach(_toDisable, t => t.enabled = false);
		}
	}
}
