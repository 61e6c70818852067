/*
 * Counts resource bag pickups during a run and shows the count, resetting to zero when a run
 * starts. Both subscriptions exist only between OnEnable and OnDisable, so pickups while the
 * counter is disabled are not counted.
 */
using JalteRio.ChefKnight;
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class GoldenCounter : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI counterText;
        private int goldenSlimesCollected = 0;

        void OnEnable()
        {
            ResourceBag.OnBagPickUpStatic += UpdateCounter;
            RunManager.OnRunStarted += Reset;
        }

        void OnDisable()
        {
            ResourceBag.OnBagPickUpStatic -= UpdateCounter;
            RunManager.OnRunStarted -= Reset;
        }

        private void Reset()
        {
            goldenSlimesCollected = 0;
            counterText.text = goldenSlimesCollected.ToString();
        }

        void UpdateCounter()
        {
            // Each pickup event adds exactly one, whatever the bag holds.
            goldenSlimesCollected++;
            counterText.text = goldenSlimesCollected.ToString();
        }
    }
}
