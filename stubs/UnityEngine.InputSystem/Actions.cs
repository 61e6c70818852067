// Stand-in for the Input System's actions (Unity Input System package): InputAction with its bindings (a control path, or a 2DVector/Dpad or 1DAxis composite), performed/canceled with CallbackContext, InputActionMap, InputActionAsset and the setup calls that build them. The input update re-evaluates enabled actions from the device state.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction
    {
        internal sealed class Binding
        {
            public string path, composite;
            public readonly List<(string part, string path)> parts = new();
        }

        const float PressPoint = 0.5f;
        internal readonly List<Binding> m_Bindings = new();
        static readonly List<InputControl> s_Scratch = new();
        object m_Value;
        bool m_Actuated;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new Binding { path = binding });
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled => InputSystem.s_EnabledActions.Contains(this);
        public InputControl activeControl { get; private set; }

        /// <summary>
        /// Only performed and canceled exist here; Unity's action also raises started.
        /// </summary>
        public event Action<CallbackContext> performed, canceled;

        public void Enable()
        {
            if (enabled) return;
            InputSystem.s_EnabledActions.Add(this);
            InputSystem.Hook();
            m_Value = null;
            m_Actuated = false;
            // Value actions report controls that are already actuated; buttons wait for the next press.
            if (type == InputActionType.Value) return;
            Read(out m_Value, out float magnitude, out _);
            m_Actuated = type == InputActionType.Button && magnitude >= PressPoint;
        }

        public void Disable()
        {
            if (!InputSystem.s_EnabledActions.Remove(this)) return;
            if (m_Actuated) Fire(ref canceled);
            m_Actuated = false;
            m_Value = null;
            activeControl = null;
        }

        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value is TValue v) return v;
            if (value is float f)
            {
                if (typeof(TValue) == typeof(bool)) return (TValue)(object)(f >= PressPoint);
                if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)new Vector2(f, 0f);
                if (typeof(TValue) == typeof(double)) return (TValue)(object)(double)f;
                if (typeof(IConvertible).IsAssignableFrom(typeof(TValue))) return (TValue)System.Convert.ChangeType(MathF.Round(f), typeof(TValue));
            }
            // Any other pairing yields default here, where Unity's ReadValue throws
            // InvalidOperationException for a type the control cannot give.
            return default;
        }

        // The strongest bound input wins, as with the real action's conflict resolution.
        void Read(out object value, out float magnitude, out InputControl control)
        {
            value = null; magnitude = -1f; control = null;
            foreach (var b in m_Bindings)
            {
                object v; float m; InputControl c;
                if (b.composite == null)
                {
                    s_Scratch.Clear();
                    InputSystem.Resolve(b.path, s_Scratch);
                    if (s_Scratch.Count == 0) continue;
                    c = s_Scratch[0];
                    foreach (var candidate in s_Scratch) if (candidate.Magnitude > c.Magnitude) c = candidate;
                    v = c.ValueObject; m = c.Magnitude;
                }
                else ReadComposite(b, out v, out m, out c);
                if (m > magnitude) { value = v; magnitude = m; control = c; }
            }
            if (magnitude < 0f) magnitude = 0f;
        }

        void ReadComposite(Binding b, out object value, out float magnitude, out InputControl control)
        {
            float up = 0, down = 0, left = 0, right = 0, best = 0;
            control = null;
            foreach (var (part, path) in b.parts)
            {
                s_Scratch.Clear();
                InputSystem.Resolve(path, s_Scratch);
                foreach (var c in s_Scratch)
                {
                    float m = c.Magnitude;
                    if (control == null || m > best) { control = c; best = m; }
                    switch (part.ToLowerInvariant())
                    {
                        case "up": case "positive": up = Math.Max(up, m); break;
                        case "down": case "negative": down = Math.Max(down, m); break;
                        case "left": left = Math.Max(left, m); break;
                        case "right": right = Math.Max(right, m); break;
                    }
                }
            }
            if (b.composite.Equals("1DAxis", StringComparison.OrdinalIgnoreCase) || b.composite.Equals("Axis", StringComparison.OrdinalIgnoreCase))
            {
                float axis = up - down;
                value = axis; magnitude = Math.Abs(axis);
                return;
            }
            var vector = new Vector2(right - left, up - down);
            if (vector.magnitude > 1f) vector.Normalize();
            value = vector; magnitude = vector.magnitude;
        }

        internal void Evaluate()
        {
            Read(out var value, out float magnitude, out var control);
            bool changed = !Equals(value, m_Value);
            m_Value = value;
            if (control != null && magnitude > 0f) activeControl = control;
            if (type == InputActionType.PassThrough)
            {
                // Back at zero, the control reported is the one just let go.
                if (changed) { activeControl ??= control; Fire(ref performed); }
                return;
            }
            // Press and release share the 0.5 point here; Unity lets a button go only once it
            // falls below a fraction of the press point.
            bool actuated = type == InputActionType.Button ? magnitude >= PressPoint : magnitude > 0f;
            if (actuated && !m_Actuated)
            {
                m_Actuated = true;
                Fire(ref performed);
            }
            else if (actuated && changed && type == InputActionType.Value) Fire(ref performed);
            else if (!actuated && m_Actuated)
            {
                m_Actuated = false;
                Fire(ref canceled);
                activeControl = null;
            }
        }

        void Fire(ref Action<CallbackContext> handlers)
        {
            if (handlers == null) return;
            var context = new CallbackContext(activeControl, m_Value);
            foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
            {
                try { handler(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => name;

        /// <summary>
        /// Only the control and value are carried; Unity's context also gives the action, phase and
        /// time.
        /// </summary>
        public struct CallbackContext
        {
            readonly object m_Value;

            internal CallbackContext(InputControl control, object value)
            {
                this.control = control; m_Value = value;
            }

            public InputControl control { get; }
            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(m_Value);
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            var action = m_Actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionName}' in map '{name}'", nameof(actionName));
            return action;
        }

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new();

        public InputActionMap FindActionMap(string mapName, bool throwIfNotFound = false)
        {
            var map = m_Maps.Find(m => string.Equals(m.name, mapName, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound) throw new ArgumentException($"No action map '{mapName}' in '{name}'", nameof(mapName));
            return map;
        }

        // "Map/Action", or an action name searched in every map.
        public InputAction FindAction(string actionNameOrPath, bool throwIfNotFound = false)
        {
            int slash = actionNameOrPath.IndexOf('/');
            InputAction action = null;
            if (slash >= 0) action = FindActionMap(actionNameOrPath.Substring(0, slash))?.FindAction(actionNameOrPath.Substring(slash + 1));
            else foreach (var map in m_Maps) if ((action = map.FindAction(actionNameOrPath)) != null) break;
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrPath}' in '{name}'", nameof(actionNameOrPath));
            return action;
        }

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.m_Maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            map.m_Actions.Add(action);
            return action;
        }

        public static void AddBinding(this InputAction action, string path) => action.m_Bindings.Add(new InputAction.Binding { path = path });

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            var binding = new InputAction.Binding { composite = composite };
            action.m_Bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction.Binding m_Binding;
            internal CompositeSyntax(InputAction.Binding binding) => m_Binding = binding;

            public CompositeSyntax With(string name, string binding)
            {
                m_Binding.parts.Add((name, binding));
                return this;
            }
        }
    }
}
