/*
 * Tilts tower items like a wobbling stack when the tower's parent moves sideways. Each LateUpdate,
 * the parent's horizontal movement since the last frame is scaled by a curve sampled at the item's
 * position among enabled items, and the result is added to that item's z rotation. A deterministic
 * circular spring then pulls each item toward the rotation of the enabled item below it. Spring
 * velocity is kept in each tower entry.
 */
using JalteRio.Utils.Extensions;
using static JalteRio.Utils.Spring;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    
    [RequireComponent(typeof(ItemTower))]
    public class ItemTowerSpring : MonoBehaviour
    {
        [SerializeField] private ItemTower _tower;
        [SerializeField] private AnimationCurve _displacementByHeight;
        [SerializeField] private Parameters _spring;
        /// <summary>
        /// Last frame's parent x. It is tracked even while the tower is empty, so the first added
        /// item does not receive a sudden jump.
        /// </summary>
        private float _previousXPos;

        private void Start()
        {
            _previousXPos = _tower.Parent.position.x;
        }

        private void LateUpdate()
        {
            if (_tower.Count > 0)
            {
                UpdateSprings();
            }
            else
            {
                _previousXPos = _tower.Parent.position.x;
            }
        }

        private void UpdateSprings()
        {
            // Default spring parameters turn the effect off.
            if (_spring == default)
            {
                return;
            }
            
            var currentPos = (Vector2)_tower.Parent.position;
            float deltaTime = Time.deltaTime;
            // The bottom item springs toward 0, and each item then becomes the target of the next.
            float targetRotation = 0f;

            uint index = 0;
            float deltaPos = currentPos.x - _previousXPos;
            _previousXPos = currentPos.x;

            foreach (ref ItemTower.Entry entry in _tower)
            {
                if (!entry.item.enabled)
                {
                    continue;
                }

                // The curve is sampled at the enabled index. If it gives 2 at index 3 and the
                // parent moved 0.1, that item turns by 0.2 degrees before the spring acts.
                float rotDelta = _displacementByHeight.Evaluate(index) * deltaPos;
                entry.UpdateRotation(rotDelta, ref targetRotation, in _spring, deltaTime);
                index++;
            }
        }
    }

    public static class ItemTowerEntryExtensions
    {
        /// <summary>
        /// Adds rotDelta to the current z angle, lets the spring move the angle and velocity toward
        /// targetRotation, and writes the result back. The new angle is passed out as the next
        /// item's target.
        /// </summary>
        public static void UpdateRotation(
            ref this ItemTower.Entry entry,
            float rotDelta,
            ref float targetRotation,
            in Parameters parameters,
            float deltaTime
        )
        {
            float rotation = entry.item.transform.localRotation.eulerAngles.z;
            rotation += rotDelta;

            SpringDeterministic.ApplyCircular(ref rotation, ref entry.springVelocity, targetRotation, in parameters, deltaTime);

            entry.item.transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
            targetRotation = rotation;
        }
    }
}
