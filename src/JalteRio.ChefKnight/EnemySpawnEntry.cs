/*
 * An entry is usable only with an assigned enemy and a positive spawn weight.
 */
using System;

namespace JalteRio.ChefKnight
{
    [Serializable]
    public struct EnemySpawnEntry
    {
        public EnemyData enemy;
        public uint health;
        public float spawnWeight;

        public readonly bool IsValid => enemy && spawnWeight > 0f;
    }
}
