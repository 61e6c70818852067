/*
 * Builds the example's scene contents in code: plain and UI objects, prefabs, components whose
 * serialized fields are set by name, buttons, localized labels and placeholder sprites and clips.
 * Creation and field writes go through Host. Add and Set return what they changed, so calls can be
 * chained.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;

namespace ChefKnight.Example
{
    // What Unity's scene and prefab files hold: objects, components and their serialized fields.
    public static class Make
    {
        public static GameObject Object(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            // Unity's null check, so a null or destroyed parent leaves the object at the root;
            // false keeps its local transform instead of its world position.
            if (parent) go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go;
        }

        public static GameObject UI(string name, Transform parent = null, bool active = true)
        {
            var go = Host.CreateUIObject(name, parent);
            go.SetActive(active);
            return go;
        }

        public static GameObject Prefab(string name, params Type[] components) => Host.CreatePrefab(name, components);

        public static T Add<T>(this GameObject go, params (string field, object value)[] fields) where T : Component
        {
            // Reuses a component of type T already on the object, so calling Add twice for one
            // type sets fields on the same component.
            var component = go.TryGetComponent(out T found) ? found : go.AddComponent<T>();
            foreach (var (field, value) in fields) Host.SetField(component, field, value);
            return component;
        }

        public static T Set<T>(this T target, string field, object value)
        {
            // Boxing lets SetField change a struct's field; for a struct the change is only in the
            // returned copy, so callers must use the return value.
            object boxed = target;
            Host.SetField(boxed, field, value);
            return (T)boxed;
        }

        // A persistent listener of a UnityEvent, as a scene file wires a button to a method.
        public static Button Button(string name, Transform parent, UnityAction onClick)
        {
            var button = UI(name, parent).AddComponent<Button>();
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        public static TextMeshProUGUI Text(string name, Transform parent) => UI(name, parent).AddComponent<TextMeshProUGUI>();

        // A localized text: the string event writes each new text into the label, as the scene wires it.
        public static LocalizeStringEvent Label(string name, Transform parent)
        {
            var text = Text(name, parent);
            var localized = text.gameObject.Add<LocalizeStringEvent>();
            localized.OnUpdateString.AddListener(value => text.text = value);
            return localized;
        }

        public static LocalizedString String(string key) => new("UI", key);

        public static Sprite Sprite(string name)
        {
            // A 16×16 texture at 16 pixels per unit gives a one-unit square sprite pivoted at its
            // centre.
            var sprite = UnityEngine.Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Mono at 44100 Hz; the sample count is truncated, so 0.2 seconds gives 8820 samples.
        /// </summary>
        public static AudioClip Clip(string name, float seconds = 1f) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    }
}
