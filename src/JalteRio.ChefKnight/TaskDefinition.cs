/*
 * Asset that describes a task as a stat criterion with a numeric target and builds the matching
 * StatKey from that criterion.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [CreateAssetMenu(menuName = "Game/Tasks/Task Definition")]
    public class TaskDefinition : Economy.ContentDefinition
    {
        [Header("Criteria"), SerializeField]
        private StatKind _stat;
        [SerializeField]
        private Economy.ContentDefinition _identifier;

        [Header("Target"), SerializeField]
        private ulong _target;

        public StatKind Stat => _stat;
        public ulong Target => _target;

        /// <summary>
        /// ID kinds use _identifier, biome kinds use the Biome inherited from ContentDefinition,
        /// and other kinds use the kind alone; the ID check comes first.
        /// </summary>
        public StatKey BuildKey()
        {
            if (_stat.IDDependant())
            {
                return new StatKey(_stat, _identifier);
            }
            if (_stat.BiomeDependant())
            {
                return new StatKey(_stat, Biome);
            }
            return new StatKey(_stat);
        }

        /// <summary>
        /// An instance that tests false is pointed at this definition; derived definitions can
        /// override this method.
        /// </summary>
        public virtual void RestoreLoadedInstance(ref TaskInstance instance)
        {
            if (!instance)
            {
                instance.task = this;
            }
        }
    }
}
