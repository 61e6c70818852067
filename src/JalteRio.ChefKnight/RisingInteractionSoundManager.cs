/*
 * Maps each sound type to its own RisingInteractionSoundController through an inspector-filled
 * dictionary, so each kind of interaction keeps a separate rising-pitch streak.
 */
using AYellowpaper.SerializedCollections;
using MoreMountains.Tools;

namespace JalteRio.ChefKnight
{
    public class RisingInteractionSoundManager : MMSingleton<RisingInteractionSoundManager>
    {
        public enum SoundType : int
        {
            PlayerInteraction,
            ShopSale,
            CookFinished,
            SkillAppeared
        }

        [UnityEngine.SerializeField]
        private SerializedDictionary<SoundType, RisingInteractionSoundController> SoundControllers;
        public void PlaySound(SoundType soundType)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            SoundControllers[soundType].PlaySound();
        }
    }
}
