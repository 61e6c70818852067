/*
 * Generic spawner that keeps floating numbers in a UnityEngine.Pool.ObjectPool. GetNumber takes
 * one from the pool, activates it and places it; ShowNumber also starts its default animation.
 * ReleaseNumber reparents the number and hands it back, and the pool deactivates it. The pool is
 * created in Awake, so no number can be requested before that runs.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public abstract class FloatingNumbersSpawner<T> : MonoBehaviour where T : FloatingNumber
    {
        [SerializeField] [Tooltip("Prefab of the floating number to spawn.")]
        protected T _prefab;
        
        [SerializeField] [Tooltip("Capacity of the object pool")]
        protected int defaultCapacity = 100;
        
        protected UnityEngine.Pool.ObjectPool<T> _pool;

        protected virtual void Awake()
        {
            InitPools();
        }

        public T ShowNumber(Vector2 spawnPositionWorld)
        {
            T number = GetNumber(spawnPositionWorld);
            number.Animate();
            return number;
        }

        public T GetNumber(Vector2 spawnPositionWorld)
        {
            T number = _pool.Get();
            number.transform.position = spawnPositionWorld;
            return number;
        }

        public void ReleaseNumber(T number)
        {
            // Reparenting under the spawner with worldPositionStays false keeps released numbers
            // grouped under it.
            number.transform.SetParent(transform, false);
            _pool.Release(number);
        }

        private void InitPools()
        {
            // New instances are parented to the spawner, and pool-discarded ones are destroyed;
            // defaultCapacity sizes the pool's initial storage, and collectionCheck true asks it
            // to detect double releases.
            _pool = new UnityEngine.Pool.ObjectPool<T>(
            () => Instantiate(_prefab, transform),
            OnGetNumber,
            OnReleaseNumber,
            p => Destroy(p.gameObject),
            true, defaultCapacity);
        }

        private void OnGetNumber(T number)
        {
            number.gameObject.SetActive(true);
        }

        private void OnReleaseNumber(T number)
        {
            number.gameObject.SetActive(false);
        }
    }
}
