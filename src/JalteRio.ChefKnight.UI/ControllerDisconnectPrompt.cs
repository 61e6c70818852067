using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Surfaces the system prompt when the controller a player was using goes away.
    /// </summary>
    public static class ControllerDisconnectPrompt
    {
        static PromptText _title;
        static PromptText _body;
        static PromptText _label;

        static System.Action _onConfirmed;
        static bool _showing;

        /// <summary>
        /// Statics persist when play mode starts without a domain reload, so removing the handler
        /// before adding it keeps a single subscription.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            _title = new LocalizedString("Generic", "Controller Disconnected");
            _body = new LocalizedString("Generic", "Controller Disconnected Body");
            _label = new LocalizedString("Generic", "Ok");

            InputSystem.onDeviceChange -= OnDeviceChange;
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        public static void Show()
        {
            // Reuses the texts from the last Show call, which may not be the defaults set in Init.
            Show(_title, _body, _label);
        }

        public static void Show(PromptText title, PromptText body, PromptText buttonLabel, System.Action onConfirmed = null)
        {
            _title = title;
            _body = body;
            _label = buttonLabel;
            _onConfirmed = onConfirmed;
            _showing = true;
            Raise();
        }

        static void Raise()
        {
            SystemPrompt.Show(_title, _body, new PromptAction(PromptInput.Submit, _label, OnConfirmed));
        }

        static void OnConfirmed()
        {
            // Passing null counts every gamepad. Confirming with none usable raises the prompt
            // again instead of releasing it.
            if (!AnyGamepadUsable(null))
            {
                // no gamepad is back yet, so don't release and raise a new prompt
                Raise();
                return;
            }
            _showing = false;

            // The callback is cleared before it runs, so a callback that calls Show again keeps
            // its new callback.
            System.Action callback = _onConfirmed;
            _onConfirmed = null;
            callback?.Invoke();
        }

        static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // we don't care about non-gamepad devices
            if (device is not Gamepad) return;

            switch (change)
            {
                // these cases I don't think can stack without a gamepad swap, so check no-one is left connected
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                case InputDeviceChange.Disabled:
                    // _showing stops prompts from stacking. The device in the event is excluded
                    // because it is the one going away.
                    if (!_showing && !AnyGamepadUsable(device) && WasUsingGamepad())
                    {
                        // This passes no callback, so any callback stored by an earlier Show is
                        // replaced with null.
                        Show();
                    }
                    break;
            }
        }

        // Checks that a gamepad other than the given one is still connected and enabled.
        static bool AnyGamepadUsable(InputDevice except)
        {
            ReadOnlyArray<Gamepad> devices = Gamepad.all;
            for (int i = 0; i < devices.Count; i++)
            {
                Gamepad device = devices[i];
                if (device == null || device == except) continue;
                // A pad counts as usable only while it is both added and enabled.
                if (device.added && device.enabled)
                {
                    return true;
                }
            }
            return false;
        }
        
        // Checks the most recent control scheme. Should be enough to ensure a controller is the last used device.
        static bool WasUsingGamepad()
        {
            if (!InputListener.HasInstance) return false;
            var controlScheme = InputListener.Current.CurrentControlScheme;
            return controlScheme switch
            {
                InputListener.ControlScheme.XboxController or InputListener.ControlScheme.PlaystationController => true,
                _ => false,
            };
        }
    }
}
