/*
 * Exposes the save data's resource inventory by reference, so edits through Instance change the
 * saved data directly, and records gathered resources only when adding succeeds.
 */
using JalteRio.ChefKnight.IO;

namespace JalteRio.ChefKnight.Economy
{
    public static class PlayerInventory
    {
        public static ref Inventory<ItemUnion> Instance => ref SaveDataHandler.Instance.data.resources;

        public static bool TryAddAndReveal(Resource resource, ulong amount)
        {
            var result = Instance.TryAdd(resource, amount);
            if (result) SaveDataHandler.Instance.data.gameplayStatistics.RegisterResourceGathered(resource, amount);
            return result;
        }
    }
}
