/*
 * Turns a transform about Z toward the player's aim input, easing part of the way there each
 * frame. The latest AimScreen value from the InputListener singleton is cached while the component
 * is enabled. Under the keyboard-and-mouse scheme, Update projects that cached screen point into
 * the world and measures it from the rotated transform. Under any other scheme, the value is used
 * directly as a direction. Update does nothing when there is no camera, or when PlayerMovement is
 * in keyboard mode with aim-toward-movement turned on, which is exactly the case
 * DirectionalAimer2D handles.
 */
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Rotates the aim transform toward the cursor (or aim position).
    /// </summary>
    public class CursorAimer2D : MonoBehaviour
    {
        [Header("References")] 
        InputListener inputListener;
        [SerializeField] private PlayerMovement _playerMovement;
        [SerializeField] private Transform targetToRotate;

        [Header("Camera")] [SerializeField] private Camera targetCamera;

        [SerializeField] private float rotationSpeed = 15f;

        private Vector2 _lastAimInput;

        private void Awake()
        {
            if (!targetToRotate)
                targetToRotate = transform;

            if (!targetCamera)
                targetCamera = Camera.main;

            // Read in Awake so that OnEnable, which runs after it, can subscribe; if the singleton
            // is missing at this point, no subscription is made.
            inputListener = InputListener.Instance;
        }

        private void OnEnable()
        {
            if (inputListener)
                inputListener.AimScreen += CacheAimPos;
        }

        private void OnDisable()
        {
            if (inputListener)
                inputListener.AimScreen -= CacheAimPos;
        }

        private void Update()
        {
            // Yields to DirectionalAimer2D when keyboard mode aims along movement, so the two
            // aimers never turn the same transform in the same frame.
            if (!targetCamera || (_playerMovement.CurrentMode == PlayerMovement.ControlMode.Keyboard && PlayerMovement.EnableAimTowardsMovementMode))
                return;

            Vector2 pointerWorldOrPosition;

            if (inputListener.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse)
            {
                Vector3 screenPoint = new Vector3(
                    _lastAimInput.x,
                    _lastAimInput.y,
                    Mathf.Abs(targetCamera.transform.position.z) // distance to plane
                );
                // The world pointer minus the transform's position gives a direction from the
                // aimer to the cursor, not a raw world point.
                pointerWorldOrPosition = (Vector2)targetCamera.ScreenToWorldPoint(screenPoint) -
                                         (Vector2)targetToRotate.position;
            }
            else
            {
                pointerWorldOrPosition = _lastAimInput;
            }

            // A near-zero vector has no meaningful angle, so the current rotation is kept instead
            // of snapping toward 0°.
            if (pointerWorldOrPosition.sqrMagnitude < 0.0001f)
                return;
            // Atan2 gives the angle from +X in degrees; for example (0, 1) gives 90 and (-1, 0)
            // gives 180.
            float targetAngle = Mathf.Atan2(pointerWorldOrPosition.y, pointerWorldOrPosition.x) * Mathf.Rad2Deg;

            // Lerp closes a fraction of the remaining gap each frame: at speed 15 and 60 fps, t is
            // 0.25; once speed × deltaTime reaches 1, the rotation snaps to the target.
            Quaternion targetRotation = Quaternion.Lerp(targetToRotate.rotation, Quaternion.Euler(0, 0, targetAngle),
                rotationSpeed * Time.deltaTime);
            targetToRotate.rotation = targetRotation;
        }

        private void CacheAimPos(Vector2 aimPos)
        {
            _lastAimInput = aimPos;
        }
    }
}
