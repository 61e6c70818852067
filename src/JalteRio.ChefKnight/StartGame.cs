/*
 * On its first Start, a save with zero attempts is saved and a round begins. Otherwise kitchen
 * music fades in if a controller exists, and the kitchen object is shown. The component then
 * removes itself.
 */
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class StartGame : MonoBehaviour
    {
        [SerializeField] GameObject _kitchen;

        void Start()
        {
            if (SaveDataHandler.Instance.data.amountOfAttempts == 0)
            {
                SaveDataHandler.Instance.Save();
                GameManager.Instance.StartRound();
            }
            else
            {
                if (BackgroundMusicController.HasInstance)
                    BackgroundMusicController.Current.FadeInKitchenMusic(0.5f);
                _kitchen.SetActive(true);
            }
            Destroy(this);
        }
    }
}
