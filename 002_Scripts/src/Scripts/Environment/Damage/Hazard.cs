using JalteRio.ChefKnight.Pool;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment {
    public class Hazard : MonoBehaviour, IPoolable<Hazard> {
        [SerializeField]
        private bool _applySpawnRotation = true;

        public bool ApplySpawnRotation => _applySpawnRotation;

        MultiPool<Hazard>.Handle _pool;

        public ref MultiPool<Hazard>.Handle Pool => ref _pool;

        public bool IsActive {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        public void Release() => this.Pool.Release(this);
    }
}
