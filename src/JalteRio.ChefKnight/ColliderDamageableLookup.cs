/*
 * Keeps a scene-wide map from 2D colliders to the damageable objects that own them, reached
 * through the static Instance set in Awake, so a hit collider can be turned into something to
 * damage. Registration keeps the first owner for a collider, and lookups go through the read-only
 * dictionary interface.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public sealed class ColliderDamageableLookup : MonoBehaviour, IReadOnlyDictionary<Collider2D, IDamageable>
    {
        /// <summary>
        /// Preallocated so the first 128 registrations need no resizing.
        /// </summary>
        private const int INITIAL_CAPACITY = 128;
        private Dictionary<Collider2D, IDamageable> _colliderLookup;
        public static ColliderDamageableLookup Instance { get; private set; }

        private void Awake()
        {
            // The most recently awakened lookup replaces any earlier Instance.
            Instance = this;
            _colliderLookup = new Dictionary<Collider2D, IDamageable>(INITIAL_CAPACITY);
        }

        public int Count => _colliderLookup.Count;
        public IEnumerable<Collider2D> Keys => _colliderLookup.Keys;
        public IEnumerable<IDamageable> Values => _colliderLookup.Values;

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered collider; TryGetValue avoids that.
        /// </summary>
        public IDamageable this[Collider2D key] => _colliderLookup[key];

        public bool TryRegisterCollider(Collider2D collider, IDamageable damageable)
        {
            // Returns false and keeps the existing entry when the collider is already registered.
            return _colliderLookup.TryAdd(collider, damageable);
        }

        public void UnregisterCollider(Collider2D collider)
        {
            // Removing a collider that is not registered does nothing.
            _colliderLookup.Remove(collider);
        }

        public bool ContainsKey(Collider2D collider)
        {
            return _colliderLookup.ContainsKey(collider);
        }

        public bool TryGetValue(Collider2D collider, out IDamageable damageAble)
        {
            damageAble = default;
            if (_colliderLookup.TryGetValue(collider, out var enemy))
            {
                damageAble = enemy;
                return true;
            }
            return false;
        }

        IEnumerator<KeyValuePair<Collider2D, IDamageable>>
            IEnumerable<KeyValuePair<Collider2D, IDamageable>>.GetEnumerator()
            => _colliderLookup.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
            => _colliderLookup.GetEnumerator();
    }
}
