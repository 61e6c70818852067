/*
 * Counts gameplay events per content id in a Hash128-keyed dictionary, and keeps running totals
 * and per-biome counters beside it. Each Register method bumps the dictionary entry, the matching
 * total and the biome slot, then raises StatChanged once for every StatKey it touched. The StatKey
 * indexer sends a key to the right total, dictionary entry or biome counter. Only the dictionary
 * goes to JSON; on load, the adapter rebuilds totals and biome counts by resolving each id through
 * ContentLookup. Because this is a struct, copies share the dictionary and arrays but each copy
 * holds its own totals and event handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalteRio.ChefKnight.Economy;
using Unity.Serialization.Json;
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    [Serializable]
    public struct GameplayStatistics : IReadOnlyDictionary<Hash128, ulong>
    {
        #region Reading

        /// <summary>
        /// Enemy, recipe and resource counts share this one dictionary, so an id that appears under
        /// two kinds merges into a single count.
        /// </summary>
        [SerializeField]
        private Dictionary<Hash128, ulong> _dict;
        /// <summary>
        /// Each biome array has four slots, indexed by BiomeId.ToIndex(). A write outside 0..3 is
        /// skipped and a read outside that range returns zero.
        /// </summary>
        private ulong[] _enemyKillsByBiome;
        private ulong[] _dishCooksByBiome;
        private ulong[] _resourcesGatheredByBiome;
        private ulong _totalEnemiesKilled;
        private ulong _totalDishesCooked;
        private ulong _totalResourcesGathered;
        private ulong _totalMoneyEarned;
        /// <summary>
        /// The skills-bought count lives only in this field. The JSON adapter neither writes nor
        /// rebuilds it, so it reads zero after loading.
        /// </summary>
        private ulong _totalSkillsBought;

        public readonly int Count => _dict.Count;
        public readonly IEnumerable<Hash128> Keys => _dict.Keys;
        public readonly IEnumerable<ulong> Values => _dict.Values;
        public readonly bool ContainsKey(Hash128 key) => _dict.ContainsKey(key);
        public readonly bool TryGetValue(Hash128 key, out ulong value) => ((IReadOnlyDictionary<Hash128, ulong>)_dict).TryGetValue(key, out value);
        readonly IEnumerator<KeyValuePair<Hash128, ulong>> IEnumerable<KeyValuePair<Hash128, ulong>>.GetEnumerator() => _dict.GetEnumerator();
        readonly IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)_dict).GetEnumerator();

        public readonly ulong TotalEnemiesKilled => _totalEnemiesKilled;
        public readonly ulong TotalDishesCooked => _totalDishesCooked;
        public readonly ulong TotalResourcesGathered => _totalResourcesGathered;
        public readonly ulong TotalMoneyEarned => _totalMoneyEarned;
        public readonly ulong TotalSkillsBought => _totalSkillsBought;

        #endregion

        #region Events

        public event UnityAction<StatKey> StatChanged;

        #endregion

        /// <summary>
        /// default(GameplayStatistics) skips this constructor and leaves every collection null.
        /// Valid reports that case as false, and EnsureCollections repairs it.
        /// </summary>
        public GameplayStatistics()
        {
            _dict = new Dictionary<Hash128, ulong>();
            _enemyKillsByBiome = new ulong[4];
            _dishCooksByBiome = new ulong[4];
            _resourcesGatheredByBiome = new ulong[4];
            StatChanged = null;
            _totalEnemiesKilled =
                _totalDishesCooked =
                _totalResourcesGathered =
                _totalMoneyEarned =
                _totalSkillsBought = 0;
        }

        /// <summary>
        /// The three by-id kinds all read the shared dictionary through key.id, so the kind only
        /// picks the route. Unknown kinds yield 0.
        /// </summary>
        public readonly ulong this[StatKey key] => key.kind switch
        {
            StatKind.TotalEnemiesKilled => TotalEnemiesKilled,
            StatKind.TotalDishesCooked => TotalDishesCooked,
            StatKind.TotalResourcesGathered => TotalResourcesGathered,
            StatKind.TotalMoneyEarned => TotalMoneyEarned,
            StatKind.TotalSkillsBought => TotalSkillsBought,
            StatKind.EnemyKilledById => this[(Hash128)key.id],
            StatKind.DishCookedById => this[(Hash128)key.id],
            StatKind.ResourceGatheredById => this[(Hash128)key.id],
            StatKind.EnemiesKilledInBiome => GetEnemyKills(key.biome),
            StatKind.DishesCookedInBiome => GetDishCooks(key.biome),
            StatKind.ResourcesGatheredInBiome => GetResourceGathered(key.biome),
            _ => 0,
        };
        /// <summary>
        /// Returns 0 both for a missing key and when the dictionary was never created.
        /// </summary>
        public readonly ulong this[Hash128 key] => (_dict?.TryGetValue(key, out var value) ?? false) ? value : 0;

        /// <summary>
        /// Example: killing enemy E, whose biome maps to index 2, raises the total from 7 to 8, E's
        /// entry from 0 to 1 and slot 2 by one. It then fires TotalEnemiesKilled, EnemyKilledById
        /// and EnemiesKilledInBiome in that order.
        /// </summary>
        public void RegisterEnemyKilled(EnemyData enemy)
        {
            // A reference that tests false is ignored: nothing is counted and no event fires.
            if (!enemy)
                return;

            // Recreates collections that are null after default construction, before any write
            // touches them.
            EnsureCollections();
            _totalEnemiesKilled += 1;
            _dict[enemy] = _dict.TryGetValue(enemy, out var kills) ? kills + 1 : 1;
            StatChanged?.Invoke(new StatKey(StatKind.TotalEnemiesKilled));
            StatChanged?.Invoke(new StatKey(StatKind.EnemyKilledById, enemy));
            NotifyBiomeProgress(_enemyKillsByBiome, enemy.Biome, StatKind.EnemiesKilledInBiome);
        }

        public void RegisterDishCooked(JalteRio.ChefKnight.Economy.Recipe recipe)
        {
            if (!recipe)
                return;

            EnsureCollections();
            _totalDishesCooked += 1;
            _dict[recipe] = _dict.TryGetValue(recipe, out var cooked) ? cooked + 1 : 1;
            StatChanged?.Invoke(new StatKey(StatKind.TotalDishesCooked));
            StatChanged?.Invoke(new StatKey(StatKind.DishCookedById, recipe));
            NotifyBiomeProgress(_dishCooksByBiome, recipe.Biome, StatKind.DishesCookedInBiome);
        }

        public void RegisterResourceGathered(JalteRio.ChefKnight.Economy.Resource resource, ulong amount = 1)
        {
            if (!resource)
                return;

            EnsureCollections();
            _totalResourcesGathered += amount;
            // The amount is added as given. An amount of 0 still creates an entry and raises every
            // event.
            _dict[resource] = (_dict.TryGetValue(resource, out var gathered) ? gathered : 0L) + amount;
            StatChanged?.Invoke(new StatKey(StatKind.TotalResourcesGathered));
            StatChanged?.Invoke(new StatKey(StatKind.ResourceGatheredById, resource));
            NotifyBiomeProgress(_resourcesGatheredByBiome, resource.Biome, StatKind.ResourcesGatheredInBiome, amount);
            // Gathering gold also counts as money earned. Gathering 5 gold adds 5 to the resource
            // total, the resource entry, the biome slot and the money total, and raises four
            // events.
            if (resource.Type == JalteRio.ChefKnight.Economy.ResourceType.Gold)
            {
                _totalMoneyEarned += amount;
                StatChanged?.Invoke(new StatKey(StatKind.TotalMoneyEarned));
            }
        }

        /// <summary>
        /// Touches no collection, so it works even on a default-constructed value.
        /// </summary>
        public void RegisterSkillBought()
        {
            _totalSkillsBought += 1;
            StatChanged?.Invoke(new StatKey(StatKind.TotalSkillsBought));
        }

        public readonly ulong GetEnemyKills(BiomeId biome)
            => GetBiomeValue(_enemyKillsByBiome, biome);

        public readonly ulong GetDishCooks(BiomeId biome)
            => GetBiomeValue(_dishCooksByBiome, biome);

        public readonly ulong GetResourceGathered(BiomeId biome)
            => GetBiomeValue(_resourcesGatheredByBiome, biome);

        /// <summary>
        /// Array.Resize allocates a four-slot array when the field is null and leaves a four-slot
        /// array untouched. Other lengths are padded or truncated, so existing counts in slots 0..3
        /// survive.
        /// </summary>
        public void EnsureCollections()
        {
            _dict ??= new Dictionary<Hash128, ulong>();
            Array.Resize(ref _enemyKillsByBiome, 4);
            Array.Resize(ref _dishCooksByBiome, 4);
            Array.Resize(ref _resourcesGatheredByBiome, 4);
        }

        /// <summary>
        /// The method can be readonly because it changes only array contents, not the field. A
        /// biome index out of range skips both the count and its event.
        /// </summary>
        private readonly void NotifyBiomeProgress(
            ulong[] counters,
            BiomeId biome,
            StatKind statKind,
            ulong amount = 1)
        {
            int index = biome.ToIndex();

            if (index < 0 || index >= counters.Length)
            {
                return;
            }

            counters[index] += amount;
            StatChanged?.Invoke(new StatKey(statKind, biome));
        }

        /// <summary>
        /// Tolerates a null array, so readers work on a default-constructed value.
        /// </summary>
        private static ulong GetBiomeValue(ulong[] counters, BiomeId biome)
        {
            int index = biome.ToIndex();
            return counters != null && index >= 0 && index < counters.Length ? counters[index] : 0;
        }

        public readonly bool Valid => _dict is not null &&
            _enemyKillsByBiome is not null &&
            _dishCooksByBiome is not null &&
            _resourcesGatheredByBiome is not null;

        /// <summary>
        /// Lets callers write if (stats) to check that all collections exist; the in parameter
        /// avoids copying the struct.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(in GameplayStatistics stats) => stats.Valid;

        internal class JsonAdapter : IJsonAdapter<GameplayStatistics>
        {
            /// <summary>
            /// Registered before the splash screen, so every JsonSerialization call on this type
            /// goes through this adapter.
            /// </summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
            private static void RegisterAdapter()
            {
                JsonSerialization.AddGlobalAdapter(new JsonAdapter());
            }
            void IJsonAdapter<GameplayStatistics>.Serialize(in JsonSerializationContext<GameplayStatistics> context, GameplayStatistics statistics)
            {
                // Writes the dictionary as an array of key/value pairs. Totals and biome arrays
                // are derived data and are not stored.
                context.SerializeValue(statistics._dict.ToArray());
            }
            GameplayStatistics IJsonAdapter<GameplayStatistics>.Deserialize(in JsonDeserializationContext<GameplayStatistics> context)
            {
                // Starts from the constructor so all collections exist before entries are added.
                var value = new GameplayStatistics();
                foreach (var item in context.SerializedValue.AsArrayView())
                {
                    // Each element must carry Key and Value fields. Dictionary.Add throws on a
                    // repeated key.
                    value._dict.Add(context.DeserializeValue<Hash128>(item.GetValue("Key")), context.DeserializeValue<ulong>(item.GetValue("Value")));
                }

                // Totals are rebuilt from content definitions: each id's count goes to the totals
                // of the type it resolves to. Ids that match none of the three cases stay in the
                // dictionary but feed no total, and no StatChanged event fires while loading.
                var content = ContentLookup.Instance;
                foreach (var entry in value._dict)
                {
                    var definition = content[entry.Key];
                    switch (definition)
                    {
                        case EnemyData enemy:
                            value._totalEnemiesKilled += entry.Value;
                            // Only gameplay biomes get a per-biome count; enemies from any other
                            // biome still add to the overall total.
                            if (enemy.Biome.IsGameplayBiome())
                            {
                                value._enemyKillsByBiome[enemy.Biome.ToIndex()] += entry.Value;
                            }
                            break;
                        case JalteRio.ChefKnight.Economy.Recipe recipe:
                            value._totalDishesCooked += entry.Value;
                            if (recipe.Biome.IsGameplayBiome())
                            {
                                value._dishCooksByBiome[recipe.Biome.ToIndex()] += entry.Value;
                            }
                            break;
                        case JalteRio.ChefKnight.Economy.Resource resource:
                            value._totalResourcesGathered += entry.Value;
                            if (resource.Biome.IsGameplayBiome())
                            {
                                value._resourcesGatheredByBiome[resource.Biome.ToIndex()] += entry.Value;
                            }
                            if (resource.Type == JalteRio.ChefKnight.Economy.ResourceType.Gold)
                            {
                                value._totalMoneyEarned += entry.Value;
                            }
                            break;
                    }
                }

                return value;
            }
        }
    }
}
