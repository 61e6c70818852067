/*
 * Makes a Toggle act as a recipe category tab. Turning it on scrolls RecipeSelector to the group
 * at this tab's sibling index, and the graphic's alpha and _disabledObject follow the on state.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.Utils;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Unity.Mathematics.math;

namespace JalteRio.ChefKnight
{
    public class RecipeCategoryToggle : Toggle
    {
        [SerializeField] GameObject _disabledObject;
        int GroupIndex => transform.GetSiblingIndex();
        
        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener(OnTabClicked);
            
        }

        protected override void OnDestroy()
        {
            onValueChanged.RemoveListener(OnTabClicked);
            base.OnDestroy();
        }

        void OnTabClicked(bool state)
        {
            // Value changes before Start are ignored, so initial setup neither scrolls nor
            // restyles.
            if (!didStart) return;

            if (state)
            {
                RecipeSelector.Instance.ScrollToGroup(GroupIndex);
            }
            SetGraphicEnabled(state);
          
        }

        /// <summary>
        /// Hides the base method, so visuals update only when it is called through this type, not
        /// through a Toggle reference.
        /// </summary>
        public new void SetIsOnWithoutNotify(bool value)
        {
            base.SetIsOnWithoutNotify(value);
            SetGraphicEnabled(value);
        }

        void SetGraphicEnabled(bool state)
        {
            // With no image, neither the alpha nor _disabledObject changes; otherwise alpha is 1
            // when on and 0 when off.
            if(!image) return;
            image.canvasRenderer.SetAlpha(select(0f, 1f, state));
            _disabledObject.SetActive(!state);
            
        }


    }
}
