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
            Transform lastActiveTransform = _tower.Parent;
            float offsetAmount = _tower.Spacing;
            float currentOffset = 0f;

            foreach (ref ItemTower.Entry item in _tower)
            {
                if (!item.item.enabled)
                {
                    continue;
                }

                item.spacing = Mathf.MoveTowards(item.spacing, currentOffset, deltaTime * _additionMoveSpeed);

                Transform itemTransform = item.item.transform;
                itemTransform.position =
                    lastActiveTransform.TransformPoint(
                        new Vector2(0, item.spacing).Rotate2DDeg(itemTransform.localRotation.eulerAngles.z));

                currentOffset = offsetAmount;
                lastActiveTransform = itemTransform;
            }
        }
    }
}
