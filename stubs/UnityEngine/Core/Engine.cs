// Stand-in for the Unity engine's native core: object registry, the message order (Awake, OnEnable, Start, OnDisable, OnDestroy), destruction and Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> s_GameObjects = new();
        internal static readonly List<ScriptableObject> s_ScriptableObjects = new();
        internal static readonly List<Object> s_DestroyQueue = new();
        internal static readonly List<(Object obj, float time)> s_DelayedDestroy = new();
        internal static readonly List<Component> s_StartQueue = new();
        internal static bool s_CreatingAsset, s_CreatingRectTransform;
        internal static int s_Loading;

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var candidate in t.GetMethods(Flags))
                    if (candidate.Name == name && candidate.GetParameters().Length <= 1 && !candidate.IsGenericMethod) { m = candidate; break; }
                if (m != null) break;
            }
            return s_Methods[(type, name)] = m;
        }

        internal static bool Invoke(object target, string name, object arg = null)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var result = m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target as Object); }
            return true;
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            FillSerializedFields(c, 0);
            c.m_GameObject = go;
            c.name = go.name;
            if (c is MonoBehaviour mb)
            {
                mb.m_Update = Bind(mb, "Update");
                mb.m_FixedUpdate = Bind(mb, "FixedUpdate");
                mb.m_LateUpdate = Bind(mb, "LateUpdate");
            }
            return c;
        }

        // Unity's serializer leaves no serialized field null: strings, arrays, lists and [Serializable] classes get empty instances.
        internal static void FillSerializedFields(object obj, int depth)
        {
            // Nested filling stops once depth passes 7, which is shallower than the serialization
            // depth limit of 10 in Unity's serializer.
            if (depth > 7 || obj.GetType().Assembly == typeof(Engine).Assembly) return;
            foreach (var f in FieldsOf(obj.GetType()))
            {
                if (f.GetValue(obj) != null || f.FieldType.IsValueType) continue;
                var t = f.FieldType;
                object value = null;
                if (t == typeof(string)) value = "";
                else if (t.IsArray) value = Array.CreateInstance(t.GetElementType(), 0);
                else if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) continue;
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(t);
                else if ((t.IsSerializable || t.Assembly == typeof(Engine).Assembly) && t.GetConstructor(Type.EmptyTypes) != null && !f.IsDefined(typeof(SerializeReference), false))
                {
                    value = Activator.CreateInstance(t);
                    FillSerializedFields(value, depth + 1);
                }
                if (value != null) f.SetValue(obj, value);
            }
        }

        static Action Bind(MonoBehaviour mb, string name)
        {
            var m = FindMethod(mb.GetType(), name);
            return m == null || m.GetParameters().Length != 0 || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
        }

        // Sends the messages that follow from the object's active state, for it and its children.
        internal static void RefreshActivation(GameObject go)
        {
            if (s_Loading > 0 || go.m_IsAsset) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_Components.ToArray()) if (!active || !c.m_Destroyed) RefreshComponent(c);
            if (!active)
                foreach (var c in go.m_Components) if (c is MonoBehaviour mb) foreach (var co in mb.m_Coroutines.ToArray()) Coroutines.Stop(co);
            foreach (var child in go.m_Transform.m_Children.ToArray()) RefreshActivation(child.gameObject);
        }

        internal static void RefreshComponent(Component c)
        {
            var go = c.m_GameObject;
            if (s_Loading > 0 || go.m_IsAsset || c.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                if (c is MonoBehaviour) Invoke(c, "Awake");
                if (c.m_Destroyed || go.m_Destroyed) return;
            }
            if (!c.m_Awoken) return;
            bool shouldEnable = active && c.EnabledSelf && go.activeInHierarchy;
            if (shouldEnable && !c.m_EnableCalled)
            {
                c.m_EnableCalled = true;
                if (c is MonoBehaviour) Invoke(c, "OnEnable");
                if (!c.m_Started && !c.m_StartQueued && c is MonoBehaviour) { c.m_StartQueued = true; s_StartQueue.Add(c); }
            }
            else if (!shouldEnable && c.m_EnableCalled)
            {
                c.m_EnableCalled = false;
                if (c is MonoBehaviour) Invoke(c, "OnDisable");
            }
        }

        static readonly Dictionary<Type, int> s_Order = new();
        internal static int OrderOf(Type type)
        {
            if (!s_Order.TryGetValue(type, out var order))
                s_Order[type] = order = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true))?.order ?? 0;
            return order;
        }
        internal static T[] ByExecutionOrder<T>(IEnumerable<T> components) where T : Component => components.OrderBy(c => OrderOf(c.GetType())).ToArray();

        internal static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var batch = ByExecutionOrder(s_StartQueue);
                s_StartQueue.Clear();
                foreach (var c in batch)
                {
                    c.m_StartQueued = false;
                    if (c.m_Destroyed || c.m_Started) continue;
                    if (!((Behaviour)c).isActiveAndEnabled) continue;
                    c.m_Started = true;
                    Invoke(c, "Start");
                }
            }
        }

        internal static void AwakeScriptableObject(ScriptableObject so)
        {
            if (s_CreatingAsset) return;
            so.m_Awoken = true;
            Invoke(so, "Awake");
            so.m_EnableCalled = true;
            Invoke(so, "OnEnable");
        }

        internal static void SendToAll(string message)
        {
            foreach (var go in s_GameObjects.ToArray())
                if (go.activeInHierarchy) foreach (var c in go.m_Components.ToArray()) if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Invoke(mb, message);
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (var so in s_ScriptableObjects.ToArray()) if (!so.m_Destroyed && type.IsInstanceOfType(so)) yield return so;
                yield break;
            }
            foreach (var go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || go.m_IsAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type == typeof(GameObject)) { yield return go; continue; }
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c) && (includeInactive || c.EnabledSelf)) yield return c;
            }
        }

        internal static void DestroyLater(Object obj, float time) => s_DelayedDestroy.Add((obj, time));

        internal static void FlushDestroyed()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                if (s_DelayedDestroy[i].time <= Time.time) { var o = s_DelayedDestroy[i].obj; s_DelayedDestroy.RemoveAt(i); Object.Destroy(o); }
            while (s_DestroyQueue.Count > 0)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.m_ActiveSelf && go.activeInHierarchy) { go.m_ActiveSelf = false; RefreshActivation(go); }
                    foreach (var child in go.m_Transform.m_Children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.m_Components.ToArray()) DestroyComponent(c);
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    go.m_Transform.m_Parent = null;
                    go.m_Destroyed = true;
                    s_GameObjects.Remove(go);
                    break;
                // Destroying a Transform here destroys its whole GameObject. Unity instead refuses
                // to destroy a Transform component and logs an error asking for Destroy on the
                // game object.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    if (so.m_EnableCalled) { so.m_EnableCalled = false; Invoke(so, "OnDisable"); }
                    if (so.m_Awoken) Invoke(so, "OnDestroy");
                    so.m_Destroyed = true;
                    so.m_Pin.Dispose();
                    s_ScriptableObjects.Remove(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_EnableCalled) { c.m_EnableCalled = false; if (c is MonoBehaviour) Invoke(c, "OnDisable"); }
            if (c is MonoBehaviour mb)
            {
                foreach (var co in mb.m_Coroutines.ToArray()) Coroutines.Stop(co);
                if (c.m_Awoken) Invoke(c, "OnDestroy");
                mb.m_DestroyCts?.Cancel();
            }
            c.m_Destroyed = true;
            c.m_Pin.Dispose();
        }

        // Instantiate: copies the object (with its children), pointing references inside the copy at the copy.
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                map[so] = copy;
                CopyFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                s_ScriptableObjects.Add(copy);
                AwakeScriptableObject(copy);
                return copy;
            }
            var sourceGo = original as GameObject ?? ((Component)original).gameObject;
            bool wasCreatingAsset = s_CreatingAsset;
            s_CreatingAsset = false;
            s_Loading++;
            GameObject root;
            try
            {
                var pairs = new List<(Component from, Component to)>();
                root = CloneHierarchy(sourceGo, map, pairs);
                foreach (var (from, to) in pairs)
                    if (from is not Transform) CopyFields(from, to, map);
                root.name = sourceGo.name + "(Clone)";
                if (parent != null) root.m_Transform.SetParent(parent, worldSpace);
                if (position.HasValue) root.m_Transform.position = position.Value;
                if (rotation.HasValue) root.m_Transform.rotation = rotation.Value;
            }
            finally { s_Loading--; s_CreatingAsset = wasCreatingAsset; }
            RefreshActivation(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            s_CreatingRectTransform = source.m_Transform.GetType() != typeof(Transform);
            var go = new GameObject(source.name);
            s_CreatingRectTransform = false;
            map[source] = go;
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            var t = go.m_Transform;
            map[source.m_Transform] = t;
            t.localPosition = source.m_Transform.localPosition;
            t.localRotation = source.m_Transform.localRotation;
            t.localScale = source.m_Transform.localScale;
            pairs.Add((source.m_Transform, t));
            if (t.GetType() != typeof(Transform)) CopyFields(source.m_Transform, t, map);
            foreach (var c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = CreateComponent(go, c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.m_Transform.m_Children)
            {
                var childCopy = CloneHierarchy(child.gameObject, map, pairs);
                childCopy.m_Transform.m_Parent = t;
                t.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();

        static readonly HashSet<Type> s_CoreTypes = new() { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform) };

        // The fields Unity would serialize: below the core base types; all fields of stand-in types, the serialized ones of the game's.
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !s_CoreTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(Flags))
                    if (!f.IsStatic && !f.IsInitOnly && !f.IsLiteral && (IsSerialized(f) || t.Assembly == typeof(Engine).Assembly)) list.Add(f);
            return s_Fields[type] = list.ToArray();
        }

        static bool IsSerialized(FieldInfo f) =>
            !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false));

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(from.GetType()))
            {
                var value = f.GetValue(from);
                if (value == null && !f.FieldType.IsValueType) { f.SetValue(to, null); continue; }
                if (!CanCopy(value)) continue;
                f.SetValue(to, CloneValue(value, map));
            }
        }

        static bool CanCopy(object value) => value is not Delegate && (value is Object || value is string || value.GetType().IsValueType || value is Array || value.GetType().IsSerializable || value.GetType().Assembly == typeof(Engine).Assembly);

        static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (value is string || type.IsPrimitive || type.IsEnum || value is Type) return value;
            if (value is Delegate) return null;
            // Because the map is shared across the whole clone, a plain serializable object
            // referenced from two fields stays one shared object in the copy. Unity's default
            // serialization gives each field its own copy and keeps shared references only for
            // fields marked SerializeReference.
            if (!type.IsValueType && map.TryGetValue(value, out var seen)) return seen;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsValueType)
            {
                if (!HasReferences(type)) return value;
                object boxed = RuntimeHelpers.GetUninitializedObject(type);
                CopyAll(value, boxed, map);
                return boxed;
            }
            // Dictionaries are copied with their entries here, since Dictionary counts as
            // serializable in .NET. Unity's serializer does not serialize dictionaries, so in
            // Unity an instantiated copy would not carry those entries over.
            if (value is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dict) if (e.Value is not Delegate) copy[CloneValue(e.Key, map)] = CloneValue(e.Value, map);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) if (item is not Delegate) copy.Add(CloneValue(item, map));
                return copy;
            }
            if (!CanCopy(value)) return null;
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = obj;
            CopyAll(value, obj, map);
            return obj;
        }

        static void CopyAll(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Flags))
                    if (!f.IsStatic) f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        static readonly Dictionary<Type, bool> s_HasRefs = new();
        static bool HasReferences(Type type)
        {
            if (s_HasRefs.TryGetValue(type, out var r)) return r;
            s_HasRefs[type] = false;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType))) { r = true; break; }
            return s_HasRefs[type] = r;
        }
    }
}
