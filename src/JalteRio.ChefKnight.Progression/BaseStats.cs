/*
 * Designer-made asset that holds the starting stats and the run-buff definitions. The buff block
 * is exposed by readonly reference, so callers read the serialized struct in place.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    [CreateAssetMenu(fileName = "BaseStats", menuName = "Game/BaseStats")]
    public class BaseStats : ScriptableObject
    {
        [SerializeField] private Stats _stats;

        [Header("Run Buff Definitions")]
        [SerializeField] private BuffDefinitions _buffDefinitions;

        public Stats Stats => _stats;
        public ref readonly BuffDefinitions RunBuffDefinitions => ref _buffDefinitions;

        [Serializable]
        public struct BuffDefinitions
        {
            public RunBuffDefinition baseDamageBuffDefinition;
        }
    }
}
