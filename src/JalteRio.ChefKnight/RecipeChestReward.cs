/*
 * Unlocks the next recipe once when a linked killable dies, then shows the unlock text above the
 * player if that spawner exists. The component subscribes to OnDeath only while enabled and keeps
 * a one-shot flag that resets on each enable.
 */
using JalteRio.ChefKnight.UI;
using JalteRio.Utils.Extensions;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight
{
    public sealed class RecipeChestReward : MonoBehaviour
    {
        [SerializeField]
        private MonoBehaviour _killable;

        private bool _claimed;

        private void OnEnable()
        {
            _claimed = false;
            // The pattern match fails for an unset field or a component without IKillable, so
            // nothing is subscribed.
            if (_killable is IKillable killable)
            {
                killable.OnDeath += OnKilled;
            }
        }

        private void OnDisable()
        {
            if (_killable is IKillable killable)
            {
                killable.OnDeath -= OnKilled;
            }
        }

        private void OnKilled(IKillable killable)
        {
            if (_claimed || !MMSingleton<KitchenManager>.HasInstance)
            {
                return;
            }

            if (MMSingleton<KitchenManager>.Instance.TryUnlockNextRecipe(out _))
            {
                // The flag is set only on success, so a failed unlock leaves later death events
                // free to try again.
                _claimed = true;
                if (RecipeUnlockTextSpawner.Instance)
                {
                    RecipeUnlockTextSpawner.Instance.ShowAbovePlayer();
                }
            }
        }
    }

}
