/*
 * Base class for pooled visual effects. It stores the handle of its pool, maps IsActive to its
 * GameObject's active state, and returns itself to that pool on Release.
 */
using JalteRio.ChefKnight.Pool;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public abstract class VFX : MonoBehaviour, IPoolable<VFX>
    {
        private MultiPool<VFX>.Handle _pool;
        public ref MultiPool<VFX>.Handle Pool => ref _pool;
        
        public bool IsActive
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }
        
        public void Release() => PoolableExtensions.Release<VFX>(this);
    }
}
