// Stand-in for UnityEngine.Object (Unity engine): identity, destroyed-is-null, Instantiate, Destroy and the Find calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int m_Id;
        internal EntityId(int id) => m_Id = id;
        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => m_Id;
    }

    public class Object
    {
        static int s_NextId;
        internal readonly int m_InstanceID = ++s_NextId;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        string m_Name;
        // Unity's heap does not move objects and the game keeps raw pointers into its scripts' fields (UnsafeResourceBankRef): they stay pinned until destroyed.
        internal System.Runtime.InteropServices.PinnedGCHandle<Object> m_Pin;

        public Object() { if (this is MonoBehaviour or ScriptableObject) m_Pin = new(this); }

        public string name { get => m_Name ?? ""; set => m_Name = value; }
        public int GetInstanceID() => m_InstanceID;
        public EntityId GetEntityId() => new EntityId(m_InstanceID);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, false, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.m_DestroyPending) return;
            if (t > 0f) { Engine.DestroyLater(obj, Time.time + t); return; }
            obj.m_DestroyPending = true;
            Engine.s_DestroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.s_DontDestroyScene;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
    }
}
