/*
 * Copies a bool setting into a static PlayerMovement property. The value is therefore not tied to
 * any single PlayerMovement instance.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
    public class BindSettingToAimAtMovement : BindSettingBool
    {
        [SerializeField] private PlayerMovement _playerMovement;
        protected override void OnEnable()
        {
            base.OnEnable();
            Start();
        }
        protected override void Set(bool active) => PlayerMovement.EnableAimTowardsMovementMode = active;
    }
}
