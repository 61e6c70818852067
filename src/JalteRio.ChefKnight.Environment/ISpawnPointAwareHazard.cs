using UnityEngine;

namespace JalteRio.ChefKnight.Environment
{
    // A hazard that needs to know the spawn point it came out of (e.g. its sewer light).
    public interface ISpawnPointAwareHazard
    {
        /// <summary>
        /// Receives the transform the hazard was spawned from.
        /// </summary>
        void InitializeSpawnContext(Transform spawnPoint);
    }
}
