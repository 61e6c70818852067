/*
 * Keeps one PotPickupManager as Instance and computes where a pickup lands in the pot by passing
 * its horizontal offset from the pot through ClampedRemap.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class PotPickupManager : MonoBehaviour
    {
        // Singleton
        public static PotPickupManager Instance { get; private set; }

        [SerializeField, Tooltip("the x range of were the food can go into the pot")]
        private float _potRange = 1;
        [SerializeField]
        private float _remapRange = 10;

        private void Awake()
        {
            bool TryRegisterSingleton()
            {
                bool succeeded = Instance == null; 
                if (succeeded)
                {
                    Instance = this;
                    return succeeded;
                }
                // A duplicate destroys its whole GameObject, not just this component.
                Destroy(gameObject);
                return succeeded;
            }
            TryRegisterSingleton();
        }

        public Vector2 GetEndPosition(Vector2 pickupPosition)
        {
            Vector2 endPosition = transform.position;
            float xPos = pickupPosition.x - transform.position.x;
            // The input range is ±_remapRange around the pot and the output range is ±_potRange.
            // Only x shifts, so the end point keeps the pot's y.
            xPos = JalteRio.Utils.Math.ClampedRemap(-_remapRange, _remapRange, -_potRange, _potRange, xPos);
            endPosition.x += xPos;
            return endPosition;
        }
    }
}
