/*
 * Each LateUpdate eases every enabled tower item toward a fixed gap above the previous enabled
 * item. The gap is placed in that item's own transform, so the stack follows the tilt of the items
 * below it.
 */
using JalteRio.Utils.Extensions;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    [RequireComponent(typeof(ItemTower))]
    public class ItemTowerSpacer : MonoBehaviour
    {
        [SerializeField] private ItemTower _tower;
        [SerializeField] private float _additionMoveSpeed = 3f;

        private void LateUpdate()
        {
            if (_tower.Count > 0)
            {
                UpdatePositions();
            }
        }

        private void UpdatePositions()
        {
            float deltaTime = Time.deltaTime;
            // Chaining starts at the tower parent. The first enabled item targets offset 0 and
            // sits on the parent, and each later item targets Spacing above the one before.
            Transform lastActiveTransform = _tower.Parent;
            float offsetAmount = _tower.Spacing;
            float currentOffset = 0f;

            foreach (ref ItemTower.Entry entry in _tower)
            {
                if (!entry.item.enabled)
                {
                    continue;
                }

                // MoveTowards limits the change to _additionMoveSpeed × deltaTime per frame, for
                // example 3 × 0.016 ≈ 0.048, so a new gap opens over several frames.
                entry.spacing = Mathf.MoveTowards(entry.spacing, currentOffset, deltaTime * _additionMoveSpeed);

                Transform itemTransform = entry.item.transform;
                // The offset is turned by Rotate2DDeg with the item's own local z angle, then
                // placed in the previous item's space.
                itemTransform.position =
                    lastActiveTransform.TransformPoint(
                        new Vector2(0, entry.spacing).Rotate2DDeg(itemTransform.localRotation.eulerAngles.z));

                currentOffset = offsetAmount;
                lastActiveTransform = itemTransform;
            }
        }
    }
}
