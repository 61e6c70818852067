using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    public static class CollectResource
    {
        // During a round the resource also counts towards the round's haul; otherwise it goes straight to the player's bank.
        public static void Collect(Vector3 position, Resource resource, ulong amount)
        {
            // Without a RunManager, or outside a round, the resource goes to the player's bank.
            var runManager = MMSingleton<RunManager>.TryGetInstance();
            if (runManager && runManager.RoundInProgress)
                runManager.AddResource(resource, amount);
            else
                PlayerInventory.TryAddAndReveal(resource, amount);
        }
    }
}
