/*
 * Shows an outline while the target reports being locked on, polling every physics step and
 * toggling the outline component only on change.
 */
using JalteRio.Utils.Outline;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class OutlineOnTarget : MonoBehaviour
    {
        [SerializeField]
        private MonoBehaviour _target;

        [SerializeField]
        private JumpFloodOutlineTarget _outline;
        
        private ILockOnAble _lockOnAble;
        private bool _outlineEnabled;

        private void Awake()
        {
            // A target that does not implement ILockOnAble leaves this null, so the outline stays
            // off.
            _lockOnAble = _target as ILockOnAble;
            SetOutlineEnabled(false);
        }

        private void OnDisable()
        {
            SetOutlineEnabled(false);
        }

        private void FixedUpdate()
        {
            // A destroyed or disabled target hides the outline.
            if (_lockOnAble == null || _target == null || !_target.enabled)
            {
                SetOutlineEnabled(false);
                return;
            }

            SetOutlineEnabled(_lockOnAble.IsLockedOn());
        }

        private void SetOutlineEnabled(bool isEnabled)
        {
            // Checking the component as well as the cached flag corrects the outline if something
            // else toggled it.
            if (_outlineEnabled == isEnabled && _outline.enabled == isEnabled)
                return;

            _outlineEnabled = isEnabled;
            _outline.enabled = isEnabled;
        }
    }
}
