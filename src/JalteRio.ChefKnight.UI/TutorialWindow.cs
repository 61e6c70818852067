/*
 * Shows a tutorial panel whose text comes from the assigned TutorialData, centred in its parent.
 * It grows from zero scale when enabled and shrinks back before deactivating when closed. Both
 * animations run on real time, so they still play while the game's time scale is paused.
 */
using Cysharp.Threading.Tasks;

using System;
using System.Threading;

using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Localization.Components;
using LitMotion;
using LitMotion.Extensions;

namespace JalteRio.ChefKnight.UI
{
    public class TutorialWindow : MonoBehaviour, IViewAble<TutorialData>
    {
        [SerializeField] private LocalizeStringEvent _descriptionText;
        [SerializeField] private float _introDuration = 0.2f;
        [SerializeField] private float _outroDuration = 0.2f;
        [SerializeField] private Ease _ease = Ease.OutSine;
        
        
        private TutorialData _tutorialData;
        
        public TutorialData View
        {
            get => _tutorialData;
            set
            {
                _tutorialData = value;
                // Setting View replaces the localized string reference, so the text follows the
                // new tutorial's description.
                _descriptionText.StringReference = _tutorialData.Description;
            }
        }
        

        private void Awake()
        {
            // The cast throws if this object has a plain Transform instead of a RectTransform, so
            // the component only works on UI objects.
            var rectTransform = (RectTransform) transform;
            rectTransform.anchoredPosition = Vector2.zero;
        }

        private void OnEnable()
        {
            // Play Anim here
            if (_introDuration > 0) {
                LMotion.Create(0f, 1f, _introDuration)
                    .WithEase(_ease)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalScale(transform)
                    .ToUniTask(destroyCancellationToken)
                    .Forget();
            }
        }

        public void CloseTutorial()
        {
            // The destroy token stops the outro if the object is destroyed mid-animation.
            CloseTutorialAsync(destroyCancellationToken).Forget();
        }

        private async UniTaskVoid CloseTutorialAsync(CancellationToken cancellationToken = default)
        {
            if (_outroDuration > 0) {
                await LMotion.Create(1f, 0f, _outroDuration)
                    .WithEase(_ease)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalScale(this.transform)
                    .ToUniTask(cancellationToken);
            }
            
            // This runs once the outro finishes, or at once when the outro duration is zero or
            // negative. If the await is cancelled, this line is not reached.
            gameObject.SetActive(false);
        }
    }
}
