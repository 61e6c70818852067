/*
 * On each enable, slides the object along a ray until it meets the level border, then refreshes
 * its wall-based sprite.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Environment
{
    public class MoveToLevelBorder : MonoBehaviour
    {
        [SerializeField]
        private ChangeVisualsBasedOnWallDirection _changeVisualsBasedOnWallDirection;

        [SerializeField]
        private Vector2 _direction = new Vector2(1f, 1f);

        public Vector2 GetDirection()
        {
            return _direction;
        }

        private void OnEnable()
        {
            // The multiply is component-wise. For example, if right is (0.6, 0.8) and _direction
            // is (1, -1), the ray direction is (0.6, -0.8).
            var dir = ((Vector2)transform.right * _direction).normalized;

            if (LevelBorder.Instance.IntersectRay(new Ray(transform.position, dir), out var distance))
            {
                // If the ray misses, the position stays as it is, but the sprite is still
                // refreshed.
                transform.position += (Vector3)(distance * dir);
            }

            _changeVisualsBasedOnWallDirection.SetSprite();
        }
    }
}
