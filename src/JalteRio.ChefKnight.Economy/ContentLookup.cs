/*
 * A ScriptableObject asset holding a serialized dictionary from Hash128 ids to content definitions
 * and exposing it read-only. Each enabled instance registers itself as the static Instance, and
 * the static TryResolve looks ids up through it. The IReadOnlyDictionary members forward straight
 * to the dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using AYellowpaper.SerializedCollections;

namespace JalteRio.ChefKnight.Economy
{
    [CreateAssetMenu(fileName = "NewContentLookup", menuName = "JalteRio/ChefKnight/Content Lookup")]
    public class ContentLookup : ScriptableObject, IReadOnlyDictionary<Hash128, ContentDefinition>
    {
        [SerializeField] private SerializedDictionary<Hash128, ContentDefinition> _lookup;

        public static ContentLookup Instance { get; private set; }

        /// <summary>
        /// Unity calls OnEnable when the asset loads, and each call overwrites Instance, so with
        /// several lookup assets loaded the last one enabled is used.
        /// </summary>
        public void OnEnable() => Instance = this;

        public static bool TryResolve(Hash128 id, out ContentDefinition content)
        {
            var instance = Instance;
            // Returns false with null content when no lookup is registered or its dictionary is
            // unset, rather than throwing.
            if (instance == null || instance._lookup == null)
            {
                content = null;
                return false;
            }

            return instance._lookup.TryGetValue(id, out content);
        }

        public IEnumerable<Hash128> Keys => _lookup.Keys;
        public IEnumerable<ContentDefinition> Values => _lookup.Values;
        public int Count => _lookup.Count;
        public ContentDefinition this[Hash128 key] => _lookup[key];
        public bool ContainsKey(Hash128 key) => _lookup.ContainsKey(key);
        public bool TryGetValue(Hash128 key, out ContentDefinition value) => _lookup.TryGetValue(key, out value);

        /// <summary>
        /// Returns the concrete Dictionary enumerator struct, so a foreach over ContentLookup
        /// avoids boxing; the interface versions below box it.
        /// </summary>
        public Dictionary<Hash128, ContentDefinition>.Enumerator GetEnumerator() => _lookup.GetEnumerator();
        IEnumerator<KeyValuePair<Hash128, ContentDefinition>> IEnumerable<KeyValuePair<Hash128, ContentDefinition>>.GetEnumerator() => _lookup.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _lookup.GetEnumerator();
    }
}
