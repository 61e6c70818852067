/*
 * A singleton pool of ResourceDrop objects that also serves as a read-only dictionary from 2D
 * colliders to world pickups, so a collider hit can be mapped back to its pickup. Colliders are
 * registered and removed through GetSafe and ReleaseSafe. A level transition releases every drop
 * that is not grabbed. Closing the gameplay screen destroys all child objects and empties every
 * pool handle and the lookup.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using MoreMountains.Feedbacks;
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight.Economy
{
    public class PickupsManager : MultiPool<ResourceDrop>, IReadOnlyDictionary<Collider2D, IPickupAbleWorld>
    {
        [SerializeField] private ResourceDrop _resourceDropPrefab;
        [SerializeField] private MMF_Player _pickupSound;
        private readonly List<ResourceDrop> _releaseBuffer = new();

        private Dictionary<Collider2D, IPickupAbleWorld> _colliderLookup;
        public static PickupsManager Instance { get; private set; }

        protected override void Awake()
        {
            // A duplicate instance destroys itself and returns before base initialisation and
            // event subscription, so only the first instance hooks the game events.
            if (!TryRegisterSingleton()) return;
            base.Awake();
            
            _colliderLookup = new Dictionary<Collider2D, IPickupAbleWorld>();
            GameManager.OnGameplayScreenClosed += DestroyAllPickupsAndResetManager;
            RunManager.DuringLevelTransition += ReleaseAllPickups;
            
            return;

            bool TryRegisterSingleton()
            {
                var validInstance = Instance == null;
                if (validInstance)
                {
                    Instance = this;
                    return validInstance;
                }
                
                // Else, we have more than one instance, destroy this one
                Destroy(gameObject);
                return validInstance;
            }
        }

        private void ReleaseAllPickups()
        {
            _releaseBuffer.Clear();
            // Drops are collected first because ReleaseSafe removes colliders from
            // _colliderLookup, and changing a Dictionary while enumerating its values throws. The
            // Unity truth test skips destroyed drops, and grabbed ones stay in place.
            foreach (var value in _colliderLookup.Values) 
                if (value is ResourceDrop rd && rd && !rd.Grabbed) _releaseBuffer.Add(rd);

            // Released without the pickup sound.
            foreach (var rd in _releaseBuffer) rd.ReleaseSafe(false);
            _releaseBuffer.Clear();
        }
        private void DestroyAllPickupsAndResetManager()
        {
            for (var i = transform.childCount - 1; i >= 0; i--) 
                Destroy(transform.GetChild(i).gameObject);
            
            // foreach binds to the pool's public enumerator, not the explicit dictionary one, so
            // this clears pool handles rather than collider pairs.
            foreach (var handle in this) handle.Clear();
            _colliderLookup.Clear();
        }
        
        protected override void OnDestroy()
        {
            GameManager.OnGameplayScreenClosed -= DestroyAllPickupsAndResetManager;
            RunManager.DuringLevelTransition -= ReleaseAllPickups;
            base.OnDestroy();
        }

        public void OnPickup(ResourceDrop pickup, ulong _)
        {
            // The amount argument is ignored. The IsActive check stops an already released drop
            // from going back to the pool a second time.
            if (pickup.IsActive) pickup.ReleaseSafe();
        }

        public void PlayFeedbacks()
        {
            if (_pickupSound) _pickupSound.PlayFeedbacks();
        }

        public Handle GetResourceDropPool() => this[_resourceDropPrefab];

        #region IReadOnlyDictionary Implementation
        
        public IEnumerable<Collider2D> Keys => _colliderLookup.Keys;
        public IEnumerable<IPickupAbleWorld> Values => _colliderLookup.Values;
        public IPickupAbleWorld this[Collider2D key] => _colliderLookup[key];
        
        /// <summary>
        /// Dictionary.TryAdd keeps the first mapping and returns false for a collider that is
        /// already registered.
        /// </summary>
        public bool TryRegisterCollider(Collider2D collider, IPickupAbleWorld pickup) => 
            _colliderLookup.TryAdd(collider, pickup);
        public void UnregisterCollider(Collider2D collider) => _colliderLookup.Remove(collider);
        
        public bool ContainsKey(Collider2D key) => _colliderLookup.ContainsKey(key);
        
        public bool TryGetValue(Collider2D key, out IPickupAbleWorld pickup) => 
            _colliderLookup.TryGetValue(key, out pickup);

        IEnumerator<KeyValuePair<Collider2D, IPickupAbleWorld>> IEnumerable<KeyValuePair<Collider2D, IPickupAbleWorld>>.GetEnumerator() =>
            _colliderLookup.GetEnumerator();
        
        IEnumerator IEnumerable.GetEnumerator() => _colliderLookup.GetEnumerator();
        
        #endregion
    }
}
