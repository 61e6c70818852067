/*
 * Turns an enemy's sprite horizontally to face its movement direction, checked each physics step,
 * and writes the scale only when the facing changes.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class EnemySpriteFlipper : MonoBehaviour
    {
        [SerializeField] private Transform spriteTransform;
        [SerializeField] private EnemyMovement enemyMovement;
        [SerializeField] private Rigidbody2D rb;

        private Vector3 _originalScale;
        private float spawnTime;
        
        /// <summary>
        /// Zero means no facing yet, so after OnEnable the first movement always writes the scale.
        /// </summary>
        private int _lastFacingSign;

        private void Awake()
        {
            _originalScale = spriteTransform.localScale;
            spawnTime = Time.time;
        }

        private void OnEnable()
        {
            _lastFacingSign = 0;
        }

        private void FixedUpdate()
        {
            // Handle flipping x axis.
            if (enemyMovement.CurrentMoveDirection == Vector2.zero) return;

            // Mathf.Sign returns 1 for 0, so purely vertical motion faces right.
            int targetSign = Mathf.Sign(enemyMovement.CurrentMoveDirection.x) < 0 ? -1 : 1;
            if (targetSign == _lastFacingSign)
                return;

            _lastFacingSign = targetSign;
            // Starts from the absolute original x, so a flip never compounds with a negative
            // scale, and y and z are kept.
            spriteTransform.localScale = new Vector3(Mathf.Abs(_originalScale.x) * targetSign,
                _originalScale.y,
                _originalScale.z);
        }
    }
}
