/*
 * Central player component that holds references to health, physics, movement, stats and weapon
 * parts, and reacts to the run's lifecycle. Start subscribes to player death, run and level events
 * and resource-bag pickups, and OnDestroy removes each of those handlers. Death, door entry and
 * run end turn off movement, input and the melee weapon, and the start of a level turns them back
 * on. As an IDamageable, the player's health is the run timer's remaining time against its base
 * duration, and damage is passed to PlayerHealthManager.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.Events;
using JalteRio.Utils;

namespace JalteRio.ChefKnight
{
	public partial class PlayerManager : MMSingleton<PlayerManager>, IDamageable
	{

		[field: SerializeField]
		public PlayerHealthManager PlayerHealthManager { get; private set; }

		[field: SerializeField]
		public Rigidbody2D Rigidbody { get; private set; }

		[field: SerializeField]
		public Collider2D Collider { get; private set; }

		[field: SerializeField]
		public PlayerMovement PlayerMovement { get; private set; }

		[field: SerializeField]
		public GameplayStatEventManager GameplayStatEventManager { get; private set; }

		[field: SerializeField]
		public AdrenalineBoostManager AdrenalineBoostManager { get; private set; }

		[field: SerializeField]
		public MeleeConeWeapon MeleeConeWeapon { get; private set; }

		[SerializeField]
		private MMF_Player _MMF_OnResourceBagPickup;

		public float CurrentHP => MMSingleton<RunManager>.Instance.remainingTime;

		// Part of IDamageable status
		[System.Obsolete("Not called")]
		public event UnityAction<DamageTakenEvent> DamageTaken;

		public float MaxHealth => MMSingleton<RunManager>.Instance.baseTimerSeconds;

		/// <summary>
		/// False when no health manager is assigned, even with time left on the run timer.
		/// </summary>
		public bool IsAlive => PlayerHealthManager != null && CurrentHP > 0f;

		public Collider2D MainCollider => Collider;

		private InputListener _inputListener;

		private void Start()
		{
			PlayerHealthManager.OnPlayerDeath += Die;
			RunManager.OnRunEnded += OnRunEnded;
			RunManager.OnPlayerEnteredDoor += OnEnteredDoor;
			RunManager.DuringLevelTransition += OnLevelTransition;

			RunManager.OnLevelStarted += EnableInputs;

			ResourceBag.OnBagPickUpStatic += OnResourceBagPickup;

			// The listener is cached here, so SetInputEnabled skips it if inputs are toggled
			// before Start runs.
			_inputListener = MMPersistentSingleton<InputListener>.Instance;
			_inputListener.enabled = true;
		}

		private void OnDestroy()
		{
			PlayerHealthManager.OnPlayerDeath -= Die;
			RunManager.OnLevelStarted -= EnableInputs;

			RunManager.OnPlayerEnteredDoor -= OnEnteredDoor;
			RunManager.DuringLevelTransition -= OnLevelTransition;
			RunManager.OnRunEnded -= OnRunEnded;

			ResourceBag.OnBagPickUpStatic -= OnResourceBagPickup;
		}

		/// <summary>
		/// Only the amount is forwarded; source and isCritical are ignored.
		/// </summary>
		public void TakeDamage(float amount, Transform source = null, bool isCritical = false)
		{
			PlayerHealthManager.TakeDamage(amount);
		}

		private void OnResourceBagPickup()
		{
			if (_MMF_OnResourceBagPickup)
				_MMF_OnResourceBagPickup.PlayFeedbacks();
		}

		private void Die()
		{
			DisableInputs();
			// The collider stays off until OnLevelTransition re-enables it.
			Collider.enabled = false;
		}

		private void OnRunEnded()
		{
			DisableInputs();

			// Disable meter depletion
			if (PlayerHealthManager)
			{
				PlayerHealthManager.SetInvincible(float.PositiveInfinity);
			}
		}

		private void OnLevelTransition()
		{
			// This has to happen every time a new level is loaded or else the player might fall through the tileset level geometry
			transform.position = new Vector3(0f, -6f, 0f);

			if (Collider)
			{
				Collider.enabled = true;
				return;
			}

			// If no Collider was assigned in the inspector, one found on this GameObject is cached
			// into the property and enabled.
			if (gameObject.TryGetComponent(out Collider2D collider))
			{
				Collider = collider;
				Collider.enabled = true;
			}
		}

		private void OnEnteredDoor()
		{
			DisableInputs();
			if (Collider)
			{
				// As on death, the collider stays disabled until the next level transition turns
				// it back on.
				Collider.enabled = false;
			}
		}

		private void SetInputEnabled(bool enabled)
		{
			// Each part is null-checked so toggling still works when some are unassigned.
			if (PlayerMovement)
			{
				PlayerMovement.enabled = enabled;
			}
			if (_inputListener)
			{
				_inputListener.enabled = enabled;
			}
			if (MeleeConeWeapon)
			{
				MeleeConeWeapon.enabled = enabled;
			}
		}

		private void EnableInputs()
		{
			SetInputEnabled(true);
		}

		private void DisableInputs()
		{
			SetInputEnabled(false);
		}
	}

	public static class PlayerManagerExtensions
	{
		// Returns true when the test collider is the one that PlayerManager is associated with.
		public static bool IsPlayerCollider(this PlayerManager player, Collider2D testCollider)
		{
			// Uses Unity's equality, so a null test collider also matches when the player's
			// Collider is unassigned or destroyed.
			return testCollider == player.Collider;
		}
	}
}
