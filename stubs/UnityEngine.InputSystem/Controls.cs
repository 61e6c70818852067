// Stand-in for the Input System's controls (Unity Input System package): InputControl, InputControl<TValue> and, in UnityEngine.InputSystem.Controls, ButtonControl (pressed this frame against Time.frameCount) and Vector2Control. SetValue is the host-side call: the value is applied at the next frame's input update.
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name;
        internal InputDevice m_Device;

        public InputDevice device => m_Device;

        internal virtual object ValueObject => null;
        internal virtual float Magnitude => 0f;
        internal virtual void Apply(object value) { }
        public override string ToString() => m_Device == null || m_Device == this ? m_Name : $"{m_Device.m_Name}/{m_Name}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue m_Value;
        public TValue ReadValue() => m_Value;
        public void SetValue(TValue value) => InputSystem.Queue(this, value);
        internal override object ValueObject => m_Value;
        internal override void Apply(object value) => m_Value = (TValue)value;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        const float PressPoint = 0.5f;
        int m_PressFrame = -1, m_ReleaseFrame = -1;

        public bool isPressed => m_Value >= PressPoint;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;
        internal override float Magnitude => Math.Abs(m_Value);

        internal override void Apply(object value)
        {
            bool was = isPressed;
            base.Apply(value);
            if (isPressed && !was) m_PressFrame = Time.frameCount;
            else if (!isPressed && was) m_ReleaseFrame = Time.frameCount;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal override float Magnitude => m_Value.magnitude;
    }
}
