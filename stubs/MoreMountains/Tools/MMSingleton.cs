// Stand-in for MoreMountains.Tools MMSingleton<T> and MMPersistentSingleton<T> (Feel): a component's one instance, found in the scene or created on first use.
using UnityEngine;

namespace MoreMountains.Tools
{
    public class MMSingleton<T> : MonoBehaviour where T : Component
    {
        static T _instance;

        public static bool HasInstance => _instance != null;
        public static T Current => _instance;
        public static T TryGetInstance() => HasInstance ? _instance : null;
        public static T Instance => HasInstance ? _instance : _instance = MMSingletonFinder.FindOrCreate<T>();

        protected virtual void Awake() => _instance = this as T;
    }

    internal static class MMSingletonFinder
    {
        internal static T FindOrCreate<T>() where T : Component
        {
            var found = Object.FindAnyObjectByType<T>();
            return found != null ? found : new GameObject(typeof(T).Name + "_AutoCreated").AddComponent<T>();
        }
    }

    // Survives scene loads; a later copy destroys itself so the first one stays.
    public class MMPersistentSingleton<T> : MonoBehaviour where T : Component
    {
        static T _instance;

        public static bool HasInstance => _instance != null;
        public static T Current => _instance;
        public static T Instance => HasInstance ? _instance : _instance = MMSingletonFinder.FindOrCreate<T>();

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this as T;
            if (transform.parent != null) transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }
    }
}
