/*
 * Shows a tutorial window the first time, based on the save data's seen flag for the TutorialData
 * asset. Start checks the flag, starts loading if it is unset, and then removes the component. The
 * load runs in a static method with no link to the component, so it continues anyway. The load
 * waits until a PopupManager exists and neither a busy task flow nor an open pause menu is
 * blocking, then queues the window. The tutorial is marked seen only once that window is gone.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public class TryLoadTutorial : MonoBehaviour
    {
        [SerializeField] private TutorialData _tutorial;

        /// <summary>
        /// Reads SaveDataHandler.Instance directly, so a handler must exist when Start runs.
        /// </summary>
        private bool ShouldLoadTutorial => !SaveDataHandler.Instance.data.GetSeenTutorial(_tutorial);

        private void Start()
        {
            if (ShouldLoadTutorial)
            {
                this.LoadTutorial();
            }

            // Destroys only this component, not the game object.
            Destroy(this);
        }

        [ContextMenu("Force Load Tutorial")]
        public void LoadTutorial()
        {
            LoadTutorial(_tutorial).Forget();
        }

        private static async UniTaskVoid LoadTutorial(TutorialData tutorial, System.Threading.CancellationToken cancellationToken = default)
        {
            if (!tutorial || !tutorial.Window)
            {
                return;
            }

            await UniTask.WaitUntil(
                () => PopupManager.Instance
                   && !(TaskFlowController.TryGetInstance() is { } taskFlow && taskFlow && taskFlow.IsPopupBusy)
                   && !(PauseMenu.Instance is { } pauseMenu && pauseMenu && pauseMenu.IsOpen),
                cancellationToken: cancellationToken
            );

            // A null window leaves the tutorial unmarked, so a later Start will try again.
            TutorialWindow window = await PopupManager.Instance.QueuePopup(tutorial, cancellationToken);

            if (!window)
            {
                return;
            }

            // Windows share a queue; only persist the mark once this one has shown.
            await UniTask.WaitWhile(window, w => w, cancellationToken: cancellationToken);

            SaveDataHandler.Instance.data.SetSeenTutorial(tutorial);
        }
    }
}
