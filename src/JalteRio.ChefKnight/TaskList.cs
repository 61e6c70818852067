/*
 * Holds the ordered task definitions as a ScriptableObject asset and exposes them as a read-only
 * list and span. It also assigns each task an effective biome: a task whose stat key names no
 * gameplay biome takes the nearest earlier gameplay biome, else the nearest later one, else
 * Market. That map is rebuilt on each biome query and feeds the controller's skip-through-biome
 * path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(menuName = "Game/Tasks/Task List")]
    public class TaskList : ScriptableObject, IReadOnlyList<TaskDefinition>
    {
        [SerializeField] private TaskDefinition[] _tasks;

        public int Count => _tasks.Length;
        public TaskDefinition this[int index] => _tasks[index];

        /// <summary>
        /// Out-of-range indices return None rather than throwing.
        /// </summary>
        public BiomeId GetEffectiveBiome(int index)
        {
            if (index < 0 || index >= _tasks.Length)
            {
                return BiomeId.None;
            }

            List<BiomeId> effectiveBiomes = BuildEffectiveBiomeMap();
            return index < effectiveBiomes.Count ? effectiveBiomes[index] : BiomeId.None;
        }

        /// <summary>
        /// Scans the whole map and keeps overwriting on each match, so taskIndex ends at the
        /// highest index with that effective biome; it stays -1 and the method returns false if
        /// none match.
        /// </summary>
        public bool TryGetLastTaskIndexForBiome(BiomeId biome, out int taskIndex)
        {
            taskIndex = -1;

            if (!biome.IsGameplayBiome() || _tasks.Length == 0)
            {
                return false;
            }

            List<BiomeId> effectiveBiomes = BuildEffectiveBiomeMap();
            for (int i = 0; i < effectiveBiomes.Count; i++)
            {
                if (effectiveBiomes[i] == biome)
                {
                    taskIndex = i;
                }
            }

            return taskIndex >= 0;
        }

        /// <summary>
        /// Example with gameplay biomes A and B and non-gameplay entries N: [N, A, N, N, B, N]
        /// becomes [N, A, A, A, B, B] after the forward pass and [A, A, A, A, B, B] after the
        /// backward pass.
        /// </summary>
        private List<BiomeId> BuildEffectiveBiomeMap()
        {
            List<BiomeId> effectiveBiomes = new(_tasks.Length);
            BiomeId previousKnownBiome = BiomeId.None;
            for (int i = 0; i < _tasks.Length; i++)
            {
                BiomeId declaredBiome = _tasks[i].BuildKey().biome;
                effectiveBiomes.Add(declaredBiome);

                // Forward fill: a non-gameplay entry takes the latest gameplay biome before it.
                if (declaredBiome.IsGameplayBiome())
                {
                    previousKnownBiome = declaredBiome;
                }
                else if (previousKnownBiome.IsGameplayBiome())
                {
                    effectiveBiomes[i] = previousKnownBiome;
                }
            }

            BiomeId nextKnownBiome = BiomeId.None;
            // The forward pass has already filled every entry after the first gameplay biome, so
            // this backward fill only reaches leading entries.
            for (int i = effectiveBiomes.Count - 1; i >= 0; i--)
            {
                if (effectiveBiomes[i].IsGameplayBiome())
                {
                    nextKnownBiome = effectiveBiomes[i];
                }
                else if (nextKnownBiome.IsGameplayBiome())
                {
                    effectiveBiomes[i] = nextKnownBiome;
                }
            }

            // Only a list with no gameplay biome at all still has entries left here, and each
            // becomes Market.
            for (int i = 0; i < effectiveBiomes.Count; i++)
            {
                if (!effectiveBiomes[i].IsGameplayBiome())
                {
                    effectiveBiomes[i] = BiomeId.Market;
                }
            }

            return effectiveBiomes;
        }

        /// <summary>
        /// The span views the backing array directly, without copying it.
        /// </summary>
        public ReadOnlySpan<TaskDefinition> AsSpan() => _tasks;
        public IEnumerator<TaskDefinition> GetEnumerator() => ((IEnumerable<TaskDefinition>)_tasks).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _tasks.GetEnumerator();
        public static implicit operator ReadOnlySpan<TaskDefinition>(TaskList list) => list.AsSpan();

    }
}
