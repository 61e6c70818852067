/*
 * Points a snatcher plant at the player while the player's collider is inside this trigger, and
 * clears the target when the player leaves.
 */
using UnityEngine;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight.Environment
{
    [RequireComponent(typeof(Collider2D))]
    public class SetTargetOnTriggerEnter : MonoBehaviour
    {
        [SerializeField] 
        private SnatcherPlantBehaviour _setTarget;
        
        private void OnTriggerEnter2D(Collider2D other)
        {
            // The Unity bool check also covers a missing or destroyed PlayerManager.
            if (PlayerManager.Instance
                && PlayerManager.Instance.IsPlayerCollider(other))
            {
                _setTarget.target = PlayerManager.Instance.transform;
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (PlayerManager.Instance
                && PlayerManager.Instance.IsPlayerCollider(other) 
                && _setTarget.target == PlayerManager.Instance.transform)
            {
                _setTarget.target = null;
            }
        }
    }
}
