/*
 * Randomly shows a subset of this object's children at run start and at each level transition,
 * hiding the rest. The count is drawn between the min and max settings, clamped to the child
 * count. A partial Fisher–Yates shuffle then picks that many distinct children.
 */
using UnityEngine;
using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    public class RoomDecorationVariation : MonoBehaviour
    {
        [SerializeField, Min(0)]
        private int minEnabledChildren = 0;
        [SerializeField, Min(0)]
        private int maxEnabledChildren = 1;

        private void OnEnable()
        {
            RunManager.OnRunStarted += RandomizeChildren;
            RunManager.DuringLevelTransition += RandomizeChildren;
        }

        private void OnDisable()
        {
            RunManager.OnRunStarted -= RandomizeChildren;
            RunManager.DuringLevelTransition -= RandomizeChildren;
        }

        /// <summary>
        /// Unsubscribing again is harmless, since removing a handler that isn't attached does
        /// nothing.
        /// </summary>
        private void OnDestroy()
        {
            RunManager.OnRunStarted -= RandomizeChildren;
            RunManager.DuringLevelTransition -= RandomizeChildren;
        }

        private void OnValidate()
        {
            if (maxEnabledChildren < minEnabledChildren)
            {
                maxEnabledChildren = minEnabledChildren;
            }
        }

        [ContextMenu("Randomize Children")]
        private void RandomizeChildren()
        {
            int childCount = transform.childCount;
            if (childCount == 0)
            {
                return;
            }

            // For example, min 0 and max 10 with 4 children clamps to 0..4.
            int clampedMin = Mathf.Clamp(minEnabledChildren, 0, childCount);
            int clampedMax = Mathf.Clamp(maxEnabledChildren, 0, childCount);
            if (clampedMax < clampedMin)
            {
                (clampedMin, clampedMax) = (clampedMax, clampedMin);
            }

            // Integer Random.Range excludes its upper bound, so the +1 makes the max reachable.
            int childrenToEnable = Random.Range(clampedMin, clampedMax + 1);
            int[] reservoir = new int[childCount];

            for (int i = 0; i < childCount; i++)
            {
                reservoir[i] = i;
                transform.GetChild(i).gameObject.SetActive(false);
            }

            // Each step swaps a random unused index into slot i, so no child is enabled twice;
            // with 5 children and 2 to enable, it picks 2 distinct indices.
            for (int i = 0; i < childrenToEnable; i++)
            {
                int swapIndex = Random.Range(i, reservoir.Length);
                int chosenChild = reservoir[swapIndex];
                reservoir[swapIndex] = reservoir[i];
                reservoir[i] = chosenChild;
                transform.GetChild(chosenChild).gameObject.SetActive(true);
            }
        }
    }
}
