/*
 * Turns a transform about Z to face the latest movement input, easing toward it each frame.
 * MoveRequested events from the InputListener singleton are cached while the component is enabled.
 * Update acts only in keyboard mode with aim-toward-movement on, which is the inverse of the
 * condition under which CursorAimer2D runs.
 */
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Rotates the aim transform based on the movement input direction.
    /// </summary>
    public class DirectionalAimer2D : MonoBehaviour
    {
        [Header("References")]
            [SerializeField] private PlayerMovement _playerMovement;
            [SerializeField] private Transform targetToRotate;
            private InputListener inputListener;

        [SerializeField] private float rotationSpeed = 10f;

        private Vector2 _inputDir = Vector2.zero;

        private void Awake()
        {
            if (!targetToRotate)
                targetToRotate = transform;

            inputListener = InputListener.Instance;
        }

        private void OnEnable()
        {
            if (inputListener)
                inputListener.MoveRequested += SetDirection;
        }

        private void OnDisable()
        {
            if (inputListener)
                inputListener.MoveRequested -= SetDirection;
        }

        private void Update()
        {
            // Runs only in the one mode that CursorAimer2D skips, so exactly one aimer drives
            // rotation at a time.
            if (_playerMovement.CurrentMode != PlayerMovement.ControlMode.Keyboard ||
                !PlayerMovement.EnableAimTowardsMovementMode)
                return;
            
            var movementDir = _inputDir;
            // With no movement input, the last facing is kept rather than turning to 0°.
            if (movementDir.sqrMagnitude < 0.001f)
                return;
            

            float targetAngle = Mathf.Atan2(movementDir.y, movementDir.x) * Mathf.Rad2Deg;

            // Each frame closes rotationSpeed × deltaTime of the gap; at 10 and 60 fps, that is
            // about a sixth.
            Quaternion targetRotation = Quaternion.Lerp(targetToRotate.rotation, Quaternion.Euler(0, 0, targetAngle), rotationSpeed * Time.deltaTime);
            targetToRotate.rotation = targetRotation;
        }
        

        private void SetDirection(Vector2 input)
        {
            _inputDir = input;
        }
    }
}
