/*
 * Shows a skill's tooltip once the skill has been hovered by the pointer, or selected by UI
 * navigation, for a short delay. Enter and select start the timer and raise static events carrying
 * the anchor rect. Update adds unscaled time and, once the delay is reached, asks the
 * TooltipController to show the skill node with its current level. Exit goes through OnDeselect,
 * which stops the pending show and hides the tooltip.
 */
using JalteRio.ChefKnight.Progression;
using JalteRio.ChefKnight.UI.SkillTree;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace JalteRio.ChefKnight
{
    public class DisplayTooltipOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private float showDelay = 0.12f;
        
        [SerializeField] private RectTransform anchorRect;
        [SerializeField] private SkillView skillView;

        public static UnityAction<RectTransform> OnSkillHovered;
        public static UnityAction<RectTransform> OnSkillSelected;
        private bool _hovering;
        private float _timer;

        /// <summary>
        /// Without an anchor the object's own transform is cast, so this component has to sit on a
        /// UI element.
        /// </summary>
        private RectTransform SelfRect => anchorRect ? anchorRect : (RectTransform)transform;
        
        void Update()
        {
            if (!_hovering) return;

            // Unscaled time keeps the delay running while Time.timeScale is zero, for example in a
            // paused menu.
            _timer += Time.unscaledDeltaTime;

            if (_timer >= showDelay)
            {
                // The node handle, cast to int, indexes the view's currentLevels array.
                Tree<Skill>.NodeHandle skill = skillView.View.skillNode;
                
                if (TooltipController.Instance)
                {
                    TooltipController.Instance.ShowFor(SelfRect, 
                        skill , 
                        skillView.View.currentLevels[(int)skill]);
                }
                
                // Clearing the flag makes the tooltip show once per hover rather than every frame.
                _hovering = false;
            }
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Disabled components and hidden skill views ignore hover, so no timer starts for
            // them.
            if (!enabled || !skillView.IsVisible)
            {
                return;
            }
            _hovering = true;
            _timer = 0f;
            OnSkillHovered?.Invoke(SelfRect);
        }

        public void OnPointerExit(PointerEventData e) => OnDeselect(e);

        public void OnSelect(BaseEventData eventData)
        {
            if (!enabled || !skillView.IsVisible)
            {
                return;
            }
            _hovering = true;
            _timer = 0f;
            OnSkillSelected?.Invoke(SelfRect);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            // The same guard applies here, so a disabled component or a hidden view leaves both
            // the flag and the tooltip unchanged.
            if (!enabled || !skillView.IsVisible)
            {
                return;
            }
            _hovering = false;
            if (TooltipController.Instance)
            {
                TooltipController.Instance.Hide();
            }
        }
    }
}
