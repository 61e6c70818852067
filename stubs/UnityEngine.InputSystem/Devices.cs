// Stand-in for the Input System's devices (Unity Input System package): InputDevice, Keyboard (with Key), Mouse and Gamepad, holding control state that the host sets (Keyboard.SetKey, control.SetValue) and that is applied at the next frame's input update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_Controls = new();
        internal int m_LastUsed;

        public InputDevice() => m_Device = this;

        public string displayName { get; internal set; }
        public bool added { get; internal set; }
        /// <summary>
        /// In this stub a device is enabled exactly while it is added; Unity also lets an added
        /// device be disabled, which this stub has no way to do.
        /// </summary>
        public bool enabled => added;

        protected T Add<T>(string controlName) where T : InputControl, new()
        {
            var c = new T { m_Name = controlName, m_Device = this };
            m_Controls.Add(c);
            return c;
        }

        internal InputControl Find(string controlName) => m_Controls.Find(c => string.Equals(c.m_Name, controlName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only these keys exist in this stub. Unity's Key enum has many more, and the same names have
    /// other numeric values there.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape,
        A, D, E, S, W,
        LeftArrow, RightArrow, UpArrow, DownArrow,
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, ButtonControl> m_Keys = new();

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string n = key.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[key] = Add<ButtonControl>(n);
            }
        }

        public static Keyboard current => InputSystem.Current<Keyboard>();
        public ButtonControl this[Key key] => m_Keys[key];
        /// <summary>
        /// eKey is the only per-key property in this stub. Unity's Keyboard has one for every key,
        /// and this stub reaches the others only through the indexer.
        /// </summary>
        public ButtonControl eKey => m_Keys[Key.E];

        // Host-side: presses or releases a key (applied at the next frame's input update).
        public void SetKey(Key key, bool pressed) => m_Keys[key].SetValue(pressed ? 1f : 0f);
    }

    public class Mouse : InputDevice
    {
        public Mouse()
        {
            position = Add<Vector2Control>("position");
            leftButton = Add<ButtonControl>("leftButton");
            rightButton = Add<ButtonControl>("rightButton");
        }

        public static Mouse current => InputSystem.Current<Mouse>();
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            leftStick = Add<Vector2Control>("leftStick");
            rightStick = Add<Vector2Control>("rightStick");
            // In Unity the dpad is a DpadControl with its own up, down, left and right buttons;
            // here it is a plain Vector2Control.
            dpad = Add<Vector2Control>("dpad");
            buttonSouth = Add<ButtonControl>("buttonSouth");
            buttonEast = Add<ButtonControl>("buttonEast");
            leftShoulder = Add<ButtonControl>("leftShoulder");
            rightShoulder = Add<ButtonControl>("rightShoulder");
            leftTrigger = Add<ButtonControl>("leftTrigger");
            rightTrigger = Add<ButtonControl>("rightTrigger");
            startButton = Add<ButtonControl>("start");
        }

        public static ReadOnlyArray<Gamepad> all => new(InputSystem.All<Gamepad>());

        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        public Vector2Control dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
    }
}
