/*
 * Runs one slot of the recipe book grid. It shows a recipe's icon, tinted and optionally locked
 * according to save progress, and passes clicks, interact presses and keyboard or gamepad
 * selection on to the RecipeSelector singleton. Initialize sets the recipe and caches the
 * InputListener. From then on, each OnEnable refreshes the visuals, may take focus, and subscribes
 * OnClick to InteractStarted, and OnDisable removes that subscription. Every input path must pass
 * the same guards (active in the hierarchy, interactable, more than 0.1 s since the last enable)
 * before it calls RecipeSelector.OnRecipeButtonClicked.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class RecipeSelectionButton : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField]
        Recipe recipe;

        public Recipe Recipe => recipe;

        [SerializeField]
        Image image;

        [SerializeField]
        Image lockImage;

        [SerializeField]
        bool showLock;

        [SerializeField]
        Color lockedColor = Color.black;

        [SerializeField]
        bool showDishSilhouette = true;

        [SerializeField]
        Button button;
        public Button Button => button;
        /// <summary>
        /// This compares the EventSystem selection with this component's own GameObject, while
        /// OnClick compares it with the button's GameObject; the two are the same only when both
        /// components sit on one object.
        /// </summary>
        public bool IsSelected => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;

        [SerializeField]
        Cooker _cooker;

        [SerializeField]
        private GameObject _highlightOverlay;

        InputListener _inputListener;
        /// <summary>
        /// Set in OnEnable and read by both click paths, which ignore presses arriving within 0.1 s
        /// of the button becoming enabled.
        /// </summary>
        float _lastEnableTime;

        public void Initialize(Recipe newRecipe)
        {
            recipe = newRecipe;
            RefreshVisuals();

            // The listener is cached only here, so OnEnable subscribes to InteractStarted only on
            // enables that follow a call to Initialize.
            _inputListener = InputListener.Instance;
        }

        void OnEnable()
        {
            RefreshVisuals();
            _lastEnableTime = Time.time;

            var selector = RecipeSelector.TryGetInstance();
            // Focus goes to this button when the selector asks for auto-focus and this recipe's
            // RecipeLevel equals that of the cooker's current recipe; the two are compared by
            // level, not by reference.
            if (selector != null && selector.ShouldAutoFocusCurrentRecipeOnOpen &&
                recipe && _cooker.CurrentRecipe && recipe.RecipeLevel == _cooker.CurrentRecipe.RecipeLevel)
                EventSystem.current.SetSelectedGameObject(button.gameObject);

            if (_inputListener != null)
            {
                _inputListener.InteractStarted += OnClick;
            }
        }

        void OnDisable()
        {
            if (_inputListener != null)
            {
                _inputListener.InteractStarted -= OnClick;
            }
        }

        public void RefreshVisuals()
        {
            if (!recipe)
                return;

            // A recipe counts as unlocked when its level minus one does not exceed the saved
            // index, so a level 3 recipe unlocks once latestUnlockedRecipeIndex is 2 or more.
            bool isUnlocked = recipe.RecipeLevel - 1 <= SaveDataHandler.Instance.data.latestUnlockedRecipeIndex;

            // A locked recipe stays visible as a silhouette tinted lockedColor only while
            // showDishSilhouette is set; otherwise its image is hidden.
            image.gameObject.SetActive(isUnlocked || showDishSilhouette);
            image.sprite = recipe.Icon;

            image.color = isUnlocked ? Color.white : lockedColor;

            lockImage.gameObject.SetActive(!isUnlocked && showLock);
            button.interactable = isUnlocked;
        }

        public void SetHighlight(bool active)
        {
            if (_highlightOverlay != null) _highlightOverlay.SetActive(active);
        }

        public void OnClick()
        {
            if (!gameObject.activeInHierarchy) return;

            if (!button.interactable) return;

            // Example: enabled at Time.time 5.00, a press at 5.08 is dropped and a press at 5.11
            // passes.
            if (Time.time - _lastEnableTime <= 0.1f) return;

            // Every enabled button receives InteractStarted, so this check lets only the button
            // whose object is currently selected forward the press.
            if (EventSystem.current.currentSelectedGameObject != button.gameObject)
                return;

            RecipeSelector.Instance.OnRecipeButtonClicked(this, recipe);
        }

        /// <summary>
        /// This is the pointer path: it keeps the active, interactable and timing guards but skips
        /// the selection check, since a click targets its button directly.
        /// </summary>
        public void OnPointerClick()
        {
            if (!gameObject.activeInHierarchy) return;

            if (!button.interactable) return;

            if (Time.time - _lastEnableTime <= 0.1f) return;

            RecipeSelector.Instance.OnRecipeButtonClicked(this, recipe);
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Track which button is currently focused
            RecipeSelector.Instance.OnButtonSelected(button);

            // Auto-select keyboard/gamepad navigation (but not mouse clicks)
            if (eventData is not PointerEventData)
            {
                // Navigating onto a button therefore chooses its recipe, subject to OnClick's
                // guards, and then scrolls its row into view.
                OnClick();
                RecipeSelector.Instance.EnsureButtonVisible(this);
            }
        }

        public void OnDeselect(BaseEventData eventData)
        {
            RecipeSelector.Instance.OnButtonDeselected();
        }
    }
}
