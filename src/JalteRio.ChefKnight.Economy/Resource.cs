/*
 * An authored resource asset with a localized display name and a type. It converts implicitly to
 * its EntityId and ResourceType, and the extensions check that an inventory holds enough of a
 * resource.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.Economy
{
    [CreateAssetMenu(fileName = "NewResource", menuName = "Game/Resource")]
    public class Resource : ContentDefinition
    {
        [field: SerializeField] public LocalizedString DisplayName { get; private set; }
        [field: SerializeField] public ResourceType Type { get; private set; }

        public static implicit operator EntityId(Resource resource) => resource.GetEntityId();
        public static implicit operator ResourceType(Resource resource) => resource.Type;
    }

    public static class ResourceBankExtensions
    {
        public static bool CanAfford(this in Inventory<ItemUnion> resourceBank, in StackedObject<Resource> cost) =>
            resourceBank.CanAfford(cost.obj, cost.stacks);


        /// <summary>
        /// Compares the held stacks with amount; an amount of 0 always passes.
        /// </summary>
        public static bool CanAfford(this in Inventory<ItemUnion> resourceBank, Resource type, ulong amount) =>
            resourceBank[type] >= amount;
    }
}
