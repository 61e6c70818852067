/*
 * Shows tutorial windows one at a time. If none is active, the window is instantiated at once.
 * Otherwise the content is queued, and the caller waits until its own content becomes the active
 * window. A watcher waits for the active window's GameObject to deactivate, destroys it, and then
 * shows the next queued content or deactivates the manager. The manager's GameObject is therefore
 * active only while a window is shown.
 */
using System.Collections.Generic;
using System.Threading;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    public class PopupManager : MonoBehaviour
    {
        public static PopupManager Instance { get; private set; }
        public TutorialWindow Active => _active;
        [SerializeField]
        private Image _fade;

        private Queue<TutorialData> _queue;
        private CancellationTokenSource _cts;
        private TutorialWindow _active;

        private void Awake()
        {
            // The latest Awake takes Instance. The manager then starts inactive until the first
            // popup.
            Instance = this;
            _queue = new Queue<TutorialData>(1);
            gameObject.SetActive(false);
        }

        public async UniTask<TutorialWindow> QueuePopup(TutorialData content,
                CancellationToken cancellationToken = default)
        {
            if (!content || !content.Window)
            {
                Debug.LogWarning("PopupManager.QueuePopup was called without a valid tutorial window.");
                return null;
            }

            if (!_active)
                return SetPopupImmediate(content);

            _queue.Enqueue(content);
            // The (content, this) tuple is passed as state. The wait ends when the active window's
            // View is this content, and the caller then receives that window.
            await UniTask.WaitUntil((content, this), state
                    => state.Item2._active
                            && state.Item2._active.View == state.Item1,
                    cancellationToken: cancellationToken);
            return _active;
        }

        private TutorialWindow SetPopupImmediate(TutorialData content)
        {
            if (!content || !content.Window)
                return null;

            _active = Instantiate(content.Window, transform);
            if (!_active)
                return null;
            // The window is instantiated inactive so that View is set before it is first
            // activated.
            _active.gameObject.SetActive(false);
            _active.View = content;
            // Any earlier watcher's token is cancelled, so only the watcher for the new window
            // keeps running.
            _cts.TryCancel();
            gameObject.SetActive(true);
            _active.gameObject.SetActive(true);
            WaitForWindowClosed(this.GetCancellationTokenSource(ref _cts)).Forget();
            return _active;
        }

        private async UniTaskVoid WaitForWindowClosed(CancellationToken cancellationToken = default)
        {
            // The window signals that it has closed by deactivating its own GameObject.
            await UniTask.WaitWhile(_active, w => w.gameObject.activeSelf,
                    cancellationToken: cancellationToken);
            if (_active)
                Destroy(_active.gameObject);
            // Queued content is shown in FIFO order.
            if (_queue.TryDequeue(out var next))
                SetPopupImmediate(next);
            else
                gameObject.SetActive(false);
        }
    }
}
