/*
 * Keeps one HUD entry for each buff definition, driven by RunBuffManager's state-changed and
 * cleared events. Entries are created the first time a definition appears and are reused after
 * that. When the slot is assigned, the damage buff goes under its own slot. On enable, the
 * manager's active buffs are replayed so that a HUD enabled mid-run catches up.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Progression;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
	// HUD list of the run buffs active this round: one entry per buff definition, the damage buff in its own slot.
	public class RunBuffHudView : MonoBehaviour
	{
		[SerializeField] private RunBuffHudEntryView _entryPrefab;
		[SerializeField] private Transform _entriesParent;
		[SerializeField] private RectTransform _damageBuffSlot;

		private readonly Dictionary<RunBuffDefinition, RunBuffHudEntryView> _entries = new();

		public static RunBuffHudView Instance { get; private set; }

		public RectTransform DamageBuffSlotRectTransform => _damageBuffSlot;

		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
			}
			else
			{
				// Destroys only this component, not its GameObject, so the duplicate's object
				// stays in the scene.
				Destroy(this);
			}
		}

		private void OnEnable()
		{
			RunBuffManager.OnBuffStateChanged += OnBuffStateChanged;
			RunBuffManager.OnBuffsCleared += OnBuffsCleared;
			if (RunBuffManager.Instance)
			{
				foreach (var buff in RunBuffManager.Instance.ActiveBuffs)
				{
					OnBuffStateChanged(new RunBuffManager.BuffStateChangedEvent(buff.definition, buff.totalAmount));
				}
			}
		}

		private void OnDisable()
		{
			RunBuffManager.OnBuffStateChanged -= OnBuffStateChanged;
			RunBuffManager.OnBuffsCleared -= OnBuffsCleared;
		}

		private void OnDestroy()
		{
			if (Instance == this) Instance = null;
		}

		private void OnBuffStateChanged(RunBuffManager.BuffStateChangedEvent stateChanged)
		{
			if (!stateChanged.definition || !_entryPrefab) return;
			// The !entry test also catches an entry destroyed elsewhere, which is then replaced by
			// a new instance.
			if (!_entries.TryGetValue(stateChanged.definition, out var entry) || !entry)
			{
				var parent = IsDamageBuff(stateChanged.definition) && _damageBuffSlot ? _damageBuffSlot : _entriesParent;
				// Falls back to this object's own transform when neither parent is assigned.
				entry = Instantiate(_entryPrefab, parent ? parent : transform);
				_entries[stateChanged.definition] = entry;
			}

			entry.SetState(stateChanged.definition, stateChanged.totalAmount);
		}

		private void OnBuffsCleared()
		{
			foreach (var entry in _entries.Values)
			{
				if (entry) Destroy(entry.gameObject);
			}

			_entries.Clear();
		}

		private static bool IsDamageBuff(RunBuffDefinition definition)
		{
			var stats = PlayerStatsManager.Instance;
			// Without a stats manager, no buff counts as the damage buff.
			return stats && definition == stats.BuffDefinitions.baseDamageBuffDefinition;
		}
	}
}
