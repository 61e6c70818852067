/*
 * Saves, restores Time.timeScale to 1, plays a feedback sequence and, once it finishes, returns to
 * the title screen.
 */
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.IO;
using JalteRio.Utils.Extensions;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace JalteRio.ChefKnight.UI
{
    public class ReturnToMainMenuButton : MonoBehaviour
    {
        [SerializeField]
        private MMF_Player _feedbackPlayer;

        public void ReturnToMainMenu()
        {
            // Ignores presses while the feedback is already playing, so the save and scene return
            // happen once per run of the feedback.
            if (_feedbackPlayer.IsPlaying)
            {
                return;
            }

            SaveDataHandler.Instance.Save();
            Time.timeScale = 1f;
            ReturnToMainMenuAsync().Forget();
        }

        private async UniTaskVoid ReturnToMainMenuAsync()
        {
            if (_feedbackPlayer.IsPlaying)
            {
                return;
            }

            await _feedbackPlayer.PlayFeedbacksUniTask(PlayerLoopTiming.Update);
            // Runs only after the awaited feedback sequence completes.
            TitleScreenReturn.Return(false);
        }
    }
}
