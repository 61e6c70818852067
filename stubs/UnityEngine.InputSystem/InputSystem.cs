// Stand-in for UnityEngine.InputSystem.InputSystem (Unity Input System package): the device list, device-change events, and the per-frame input update (a PlayerLoop system in EarlyUpdate) that applies the state the host queued and drives the enabled actions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.LowLevel;
using Loop = UnityEngine.LowLevel.PlayerLoop;
using EarlyUpdate = UnityEngine.PlayerLoop.EarlyUpdate;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's InputDeviceChange has more members, among them Reconnected and Enabled, so Disabled
    /// has another numeric value there. This stub only ever raises Added and Removed.
    /// </summary>
    public enum InputDeviceChange { Added, Removed, Disconnected, Disabled }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new();
        static readonly Queue<(InputControl control, object value)> s_Events = new();
        internal static readonly List<InputAction> s_EnabledActions = new();
        static int s_Stamp;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        // The desktop host starts with a keyboard and a mouse; gamepads are added by the host.
        static InputSystem()
        {
            AddDesktopDevices();
            Host.Resetting += () =>
            {
                s_EnabledActions.Clear();
                s_Events.Clear();
                foreach (var d in s_Devices) d.added = false;
                s_Devices.Clear();
                AddDesktopDevices();
            };
        }

        static void AddDesktopDevices()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.m_Name = name ?? typeof(TDevice).Name;
            device.displayName = device.m_Name;
            device.added = true;
            device.m_LastUsed = ++s_Stamp;
            s_Devices.Add(device);
            Hook();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device)) return;
            device.added = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
            foreach (var action in s_EnabledActions.ToArray()) action.Evaluate();
        }

        internal static T Current<T>() where T : InputDevice
        {
            T best = null;
            foreach (var d in s_Devices) if (d is T t && (best == null || t.m_LastUsed > best.m_LastUsed)) best = t;
            return best;
        }

        internal static T[] All<T>() where T : InputDevice
        {
            var list = new List<T>();
            foreach (var d in s_Devices) if (d is T t) list.Add(t);
            return list.ToArray();
        }

        // Controls matching a binding path such as "<Keyboard>/w" or "<Gamepad>/leftStick".
        internal static void Resolve(string path, List<InputControl> into)
        {
            // Only the "<Layout>/control" form, with one control name, resolves here. Unity's
            // binding paths also take usages, wildcards and nested controls, and those match
            // nothing in this stub.
            if (string.IsNullOrEmpty(path) || path[0] != '<') return;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length) return;
            string layout = path.Substring(1, close - 1), control = path.Substring(close + 2);
            foreach (var device in s_Devices)
            {
                if (!device.enabled || !IsLayout(device.GetType(), layout)) continue;
                var c = device.Find(control);
                if (c != null) into.Add(c);
            }
        }

        static bool IsLayout(Type type, string layout)
        {
            for (var t = type; t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void Queue(InputControl control, object value)
        {
            s_Events.Enqueue((control, value));
            Hook();
        }

        // Puts the input update at the end of the current player loop's EarlyUpdate (once; again after the loop is replaced).
        internal static void Hook()
        {
            var loop = Loop.GetCurrentPlayerLoop();
            var top = loop.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            foreach (var phase in top)
                if (phase.type == typeof(InputSystem) || phase.subSystemList != null && Array.Exists(phase.subSystemList, s => s.type == typeof(InputSystem))) return;
            var system = new PlayerLoopSystem { type = typeof(InputSystem), updateDelegate = Update };
            int early = Array.FindIndex(top, p => p.type == typeof(EarlyUpdate));
            if (early < 0) loop.subSystemList = new[] { system }.Concat(top).ToArray();
            else top[early].subSystemList = (top[early].subSystemList ?? Array.Empty<PlayerLoopSystem>()).Append(system).ToArray();
            Loop.SetPlayerLoop(loop);
        }

        static void Update()
        {
            while (s_Events.Count > 0)
            {
                var (control, value) = s_Events.Dequeue();
                var device = control.device;
                if (device == null || !device.added) continue;
                control.Apply(value);
                device.m_LastUsed = ++s_Stamp;
                foreach (var action in s_EnabledActions.ToArray()) action.Evaluate();
            }
            foreach (var action in s_EnabledActions.ToArray()) action.Evaluate();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Unlike Unity's ReadOnlyArray, which implements IReadOnlyList and can be enumerated, this
    /// stub has only Count and the indexer. Code that loops over Gamepad.all with foreach does not
    /// compile against it.
    /// </summary>
    public readonly struct ReadOnlyArray<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) => m_Array = array;
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
    }
}
