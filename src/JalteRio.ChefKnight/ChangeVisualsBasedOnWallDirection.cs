/*
 * Picks a wall hazard's sprite and local placement from its parent hazard's rotation. A local z of
 * about 270 degrees picks the upper wall sprite and turns the sprite and the optional pressure
 * plate by 90 degrees. An identity world rotation picks the left wall sprite, and any other
 * rotation picks the right one. SetSprite reads the current rotation, so it must be called after
 * the parent has been rotated.
 */
using UnityEngine;
using JalteRio.ChefKnight.Environment;

namespace JalteRio.ChefKnight
{
    [UnityEngine.RequireComponent(typeof(MoveToLevelBorder))]
    public class ChangeVisualsBasedOnWallDirection : MonoBehaviour
    {
        [SerializeField]
        private UnityEngine.Transform _parentHazard;
        [SerializeField]
        private Transform _pressurePlate;
        [SerializeField]
        private MoveToLevelBorder _moveToLevelBorder;
        [SerializeField]
        private SpriteRenderer _spriteRenderer;
        [SerializeField]
        private Sprite _upperWallSprite;
        [SerializeField]
        private Sprite _leftWallSprite;
        [SerializeField]
        private Sprite _rightWallSprite;

        public void SetSprite()
        {
            float zAngleRotation = _parentHazard.transform.localRotation.eulerAngles.z;
            // DeltaAngle handles wraparound, so a rotation of -90 also matches, within one degree.
            if (Mathf.Abs(Mathf.DeltaAngle(zAngleRotation, 270f)) < 1f)
            {
                _spriteRenderer.sprite = _upperWallSprite;
                _spriteRenderer.transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 90);
                _spriteRenderer.transform.localPosition = new UnityEngine.Vector3(-1.32f, 0f, 0f);
                if (_pressurePlate)
                    _pressurePlate.transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 90);
            }
            else if (_parentHazard.transform.rotation == UnityEngine.Quaternion.identity)
            {
                _spriteRenderer.sprite = _leftWallSprite;
                _spriteRenderer.transform.localPosition = new UnityEngine.Vector3(-0.76f, 0f, 0f);
            }
            else
            {
                // Any rotation that is neither about 270 nor identity, such as 90 or 180, ends up
                // here.
                _spriteRenderer.sprite = _rightWallSprite;
                _spriteRenderer.transform.localPosition = new UnityEngine.Vector3(-0.64f, 0f, 0f);
            }
        }
    }
}
