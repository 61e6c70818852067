/*
 * Builds two input action maps in code, Player and UI, and turns their callbacks into C# events or
 * exposed actions. Awake picks a starting control scheme, creates both maps and enables UI.
 * Enabling and disabling the component then toggles only Player. Every action is routed through
 * OnAnyPerformed whatever its own handler, so any performed input updates CurrentControlScheme.
 * ControlSchemeChanged fires only when the scheme inferred from the firing device differs from the
 * current one.
 */
using System;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.IO
{
	/// <summary>The player's input for keyboard/mouse and gamepad, raised as events. Disabling it stops the Player actions; the UI actions stay on.</summary>
	public class InputListener : MMPersistentSingleton<InputListener>
	{
		public enum ControlScheme { KeyboardAndMouse, XboxController, PlaystationController, SwordMove, JoystickMove }

		public event UnityAction<Vector2> MoveRequested;
		public event UnityAction<Vector2> AimScreen;
		public event UnityAction FireStarted;
		public event UnityAction AltFireStarted;
		public event UnityAction InteractStarted;
		public event UnityAction InteractCanceled;
		public event UnityAction LeftStir;
		public event UnityAction RightStir;
		public event UnityAction<ControlScheme> ControlSchemeChanged;

		public ControlScheme CurrentControlScheme { get; private set; }
		public InputActionMap Player { get; private set; }
		public InputAction Submit { get; private set; }
		public InputAction Cancel { get; private set; }
		public InputAction Pause { get; private set; }
		public InputAction Navigate { get; private set; }
		public InputAction Scroll { get; private set; }

		private InputActionMap _ui;

		/// <summary>
		/// The actions must exist before OnEnable enables Player, and within this class the UI map
		/// is disabled only in OnDestroy.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			// This is only a starting guess: the first performed input from another kind of device
			// replaces it through OnAnyPerformed.
			CurrentControlScheme = PlatformCapabilities.HasMouse ? ControlScheme.KeyboardAndMouse : ControlScheme.XboxController;
			CreateActions();
			_ui.Enable();
		}

		private void OnEnable() => Player.Enable();
		private void OnDisable() => Player.Disable();

		private void OnDestroy()
		{
			Player.Disable();
			_ui.Disable();
		}

		private void CreateActions()
		{
			Player = new InputActionMap("Player");
			// A Value action performs with the current vector, and the canceled handler sends zero
			// so that listeners stop moving on release.
			Listen(Directions(Player, "Move", InputActionType.Value), c => MoveRequested?.Invoke(c.ReadValue<Vector2>()), c => MoveRequested?.Invoke(Vector2.zero));
			// Pointer and stick stay apart: the pointer's screen position would always outweigh the stick.
			Listen(Player.AddAction("AimPointer", binding: "<Mouse>/position"), c => AimScreen?.Invoke(c.ReadValue<Vector2>()));
			// The stick's raw direction goes through the same event as the pointer's screen
			// position, so handlers receive either kind of vector.
			Listen(Player.AddAction("AimStick", binding: "<Gamepad>/rightStick"), c => AimScreen?.Invoke(c.ReadValue<Vector2>()));
			Listen(Button(Player, "Fire", "<Mouse>/leftButton", "<Gamepad>/rightTrigger"), _ => FireStarted?.Invoke());
			Listen(Button(Player, "AltFire", "<Mouse>/rightButton", "<Gamepad>/leftTrigger"), _ => AltFireStarted?.Invoke());
			// Interact is one of only two actions with a canceled handler, which lets listeners
			// react to release.
			Listen(Button(Player, "Interact", "<Keyboard>/e", "<Gamepad>/buttonSouth"), _ => InteractStarted?.Invoke(), _ => InteractCanceled?.Invoke());
			// The stir actions reuse the mouse buttons that Fire and AltFire are bound to.
			Listen(Button(Player, "LeftStir", "<Mouse>/leftButton", "<Gamepad>/leftShoulder"), _ => LeftStir?.Invoke());
			Listen(Button(Player, "RightStir", "<Mouse>/rightButton", "<Gamepad>/rightShoulder"), _ => RightStir?.Invoke());

			_ui = new InputActionMap("UI");
			// A null handler still subscribes OnAnyPerformed, so UI presses also switch the
			// control scheme.
			Listen(Submit = Button(_ui, "Submit", "<Keyboard>/enter", "<Keyboard>/space", "<Gamepad>/buttonSouth"), null);
			// Escape stays with Pause alone, so that one press does not both go back and toggle the pause menu.
			Listen(Cancel = Button(_ui, "Cancel", "<Keyboard>/backspace", "<Gamepad>/buttonEast"), null);
			Listen(Pause = Button(_ui, "Pause", "<Keyboard>/escape", "<Gamepad>/start"), null);
			// As Unity's UI actions, these pass every change through, the return to zero included; the right stick scrolls (zooms) the UI.
			Listen(Navigate = Directions(_ui, "Navigate", InputActionType.PassThrough), null);
			Listen(Scroll = _ui.AddAction("Scroll", InputActionType.PassThrough, "<Gamepad>/rightStick"), null);
		}

		/// <summary>
		/// Binds WASD and the arrow keys as two 2D composites, plus the gamepad's left stick and
		/// d-pad, all to one action.
		/// </summary>
		private static InputAction Directions(InputActionMap map, string name, InputActionType type)
		{
			var action = map.AddAction(name, type);
			action.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
			action.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
			action.AddBinding("<Gamepad>/leftStick");
			action.AddBinding("<Gamepad>/dpad");
			return action;
		}

		private static InputAction Button(InputActionMap map, string name, params string[] bindings)
		{
			var action = map.AddAction(name, InputActionType.Button);
			foreach (var binding in bindings) action.AddBinding(binding);
			return action;
		}

		/// <summary>
		/// OnAnyPerformed is attached to every action; a canceled handler is attached only when one
		/// is given.
		/// </summary>
		private void Listen(InputAction action, Action<InputAction.CallbackContext> performed, Action<InputAction.CallbackContext> canceled = null)
		{
			action.performed += OnAnyPerformed;
			if (performed != null) action.performed += performed;
			if (canceled != null) action.canceled += canceled;
		}

		private void OnAnyPerformed(InputAction.CallbackContext context)
		{
			// A callback without a control or device leaves the scheme unchanged.
			if (context.control?.device is not { } device) return;
			// Any gamepad maps to one of the two controllers, and every other device maps to
			// keyboard and mouse. For example, a "DualSense" gamepad gives PlaystationController,
			// while a mouse move performing AimPointer switches back to KeyboardAndMouse.
			// SwordMove and JoystickMove are never chosen here.
			var scheme = device is Gamepad ? IsPlaystation(device) ? ControlScheme.PlaystationController : ControlScheme.XboxController : ControlScheme.KeyboardAndMouse;
			if (scheme == CurrentControlScheme) return;
			CurrentControlScheme = scheme;
			ControlSchemeChanged?.Invoke(scheme);
		}

		private static bool IsPlaystation(InputDevice device)
		{
			// A null display name becomes empty and so matches none of the three case-insensitive
			// substrings.
			string name = device.displayName ?? string.Empty;
			return name.Contains("DualShock", StringComparison.OrdinalIgnoreCase) || name.Contains("DualSense", StringComparison.OrdinalIgnoreCase) || name.Contains("PlayStation", StringComparison.OrdinalIgnoreCase);
		}
	}
}
