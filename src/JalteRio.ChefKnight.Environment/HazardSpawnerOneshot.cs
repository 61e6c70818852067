/*
 * Builds every pose from the primary spawn source in one go and spawns them immediately, without
 * starting a pattern or passing a cancellation token.
 */
using JalteRio.Utils;
using JalteRio.Utils.Extensions;

namespace JalteRio.ChefKnight.Environment
{
    public class HazardSpawnerOneshot : HazardSpawner
    {
        protected override void SpawnHazards(in HazardConfig config)
        {
            var spawnSource = CreatePrimarySpawnSource();
            var poses = GenerateSpawnPoses(in config, in spawnSource);
            SpawnHazardsImmediate(poses.AsMemory(), spawnSource, in config);
        }
    }
}
