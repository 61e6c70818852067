// Stand-in for UnityEngine.AddressableAssets (Unity Addressables package): AssetReference / AssetReferenceT / AssetReferenceGameObject keyed by their asset GUID, loading what the host registered under that key (Host.RegisterAsset) and instantiating clones of it; Addressables.ReleaseInstance destroys such an instance.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly HashSet<GameObject> s_Instances = new();

        static Addressables() => Host.Resetting += s_Instances.Clear;

        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !s_Instances.Remove(instance)) return false;
            Object.Destroy(instance);
            return true;
        }

        internal static AsyncOperationHandle<T> Load<T>(object key) where T : Object
        {
            if (Host.TryGetAsset(key as string, out var asset) && asset is T result) return new AsyncOperationHandle<T>(result);
            return new AsyncOperationHandle<T>(new InvalidKeyException(key, typeof(T)));
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"No asset of type {type.Name} registered for key '{key}'.") { }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID;

        public AssetReference() { }
        public AssetReference(string guid) => m_AssetGUID = guid;

        public object RuntimeKey => m_AssetGUID;

        internal AsyncOperationHandle<T> LoadAsset<T>() where T : Object => Addressables.Load<T>(RuntimeKey);

        public AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false)
        {
            // Loading and instantiating finish before this returns, so the handle is already done,
            // where Unity's operation can complete on a later frame.
            var load = Addressables.Load<GameObject>(RuntimeKey);
            if (load.Status != AsyncOperationStatus.Succeeded) return load;
            var instance = Object.Instantiate(load.Result, parent, instantiateInWorldSpace);
            Addressables.s_Instances.Add(instance);
            return new AsyncOperationHandle<GameObject>(instance);
        }

        /// <summary>
        /// Empty here, as loading holds nothing; Unity's ReleaseAsset releases the handle taken
        /// when the asset was loaded.
        /// </summary>
        public void ReleaseAsset() { }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAsset<TObject>();
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
