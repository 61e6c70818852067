/*
 * Taking a drop from its pool is paired with enabling and registering its collider in the owning
 * PickupsManager and subscribing its OnPickup. Releasing reverses those steps before returning the
 * drop, so a subscription made by GetSafe is removed by ReleaseSafe.
 */
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight.Economy
{
    public static class PickupsManagerExtensions
    {
        public static IPickupAble GetSafe(this MultiPool<ResourceDrop>.Handle handle)
        {
            var pickup = handle.Get();
            if (pickup is IPickupAbleWorld worldPickup && pickup.Pool.pool is PickupsManager manager)
            {
                if (worldPickup.Collider) worldPickup.Collider.enabled = true;
                manager.TryRegisterCollider(worldPickup.Collider, worldPickup);
                
                pickup.SetLayer(IPickupAble.SortingLayer.Environment);
                pickup.OnPickup += manager.OnPickup;
            }
            return pickup;
        }

        public static void ReleaseSafe(this ResourceDrop pickup, bool playSound = true)
        {
            // Grabbed is reset and the drop returns to its pool even when it is not a world pickup
            // or its pool is not a PickupsManager.
            pickup.Grabbed = false;
            if (pickup is IPickupAbleWorld worldPickup && pickup.Pool.pool is PickupsManager manager)
            {
                if (worldPickup.Collider) worldPickup.Collider.enabled = false;                
                manager.UnregisterCollider(worldPickup.Collider);
                
                pickup.OnPickup -= manager.OnPickup;
                if (playSound) manager.PlayFeedbacks();
            }
            
            pickup.Pool.Release(pickup);
        }
    }
}
