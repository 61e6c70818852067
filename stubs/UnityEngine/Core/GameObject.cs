// Stand-in for UnityEngine.GameObject (Unity engine): components, the active state and its messages, tags, layers, Find.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal Scene m_Scene;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_IsAsset = Engine.s_CreatingAsset;
            m_Scene = SceneManager.s_ActiveScene;
            m_Transform = (Transform)Engine.CreateComponent(this, Engine.s_CreatingRectTransform ? RectTransformType : typeof(Transform));
            m_Components.Add(m_Transform);
            Engine.s_GameObjects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        internal static Type RectTransformType => Type.GetType("UnityEngine.RectTransform") ?? typeof(Transform);

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_IsAsset && !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag, and CompareTag only compares strings. Unity throws when
        /// a tag that is not defined in its tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Engine.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : ReplaceTransform(componentType);
            var c = Engine.CreateComponent(this, componentType);
            m_Components.Add(c);
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            Engine.RefreshComponent(c);
            return c;
        }

        // A RectTransform takes the plain Transform's place, keeping its pose and hierarchy.
        Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)Engine.CreateComponent(this, type);
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            t.m_Children.AddRange(old.m_Children);
            foreach (var child in t.m_Children) child.m_Parent = t;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is not Object { m_Destroyed: true }; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy && !go.m_IsAsset) return;
            foreach (var c in go.m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (var child in go.m_Transform.m_Children) Collect(child.gameObject, includeInactive, results);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !m_IsAsset) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !c.m_Destroyed) received |= Engine.Invoke(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        public static GameObject Find(string name)
        {
            foreach (var go in Engine.s_GameObjects)
                if (go.activeInHierarchy && (go.name == name || Transform.PathOf(go.m_Transform).EndsWith("/" + name.TrimStart('/'))))
                    return go;
            return null;
        }
    }
}
