/*
 * Runs the recipe book panel. Opening and closing follow the interaction module, and both change
 * player movement and the cooker's recipe-selection state. While the panel is open, a click
 * outside the book or a direct interact press closes it, after a 0.1 s grace period and only while
 * the pause menu is closed. The grid is a fixed 2-column layout of up to 16 RecipeSelectionButtons
 * in 4 groups of 4, and that arithmetic maps a button index to a row, a pixel offset and a
 * category tab. Scroll offsets are measured downward from the top of the content, clamped to the
 * scrollable range, and saved so a reopened panel returns to the same place. Opening waits for
 * layout to settle before it scrolls, then FinalizeOpenScrollSetup turns scroll tracking back on
 * and gives focus to a button.
 */
using System;
using System.ComponentModel;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace JalteRio.ChefKnight
{
    public class RecipeSelector : MMSingleton<RecipeSelector>
    {
        [SerializeField]
        private Cooker _cooker;

        [SerializeField]
        private Canvas _recipeBookCanvas;

        [SerializeField]
        private ToggleGroup _toggleGroup;

        /// <summary>
        /// Grid shape used for all index math: a button at index i sits in row i / 2 and group i /
        /// 4, so group g begins at row 2g.
        /// </summary>
        const int Columns = 2;
        const int RecipesPerGroup = 4;
        const int TotalRecipes = 16;
        const int GroupCount = 4;

        [SerializeField]
        private RecipeCategoryToggle[] _categoryTabs;

        [SerializeField]
        private CookerInventoryViewer _ingredientsView;

        [SerializeField]
        private InteractionModule _interactionModule;

        [SerializeField]
        private TMP_Text _exclamationMark;

        [SerializeField]
        private RectTransform _recipeBookBounds;

        [Header("Scroll & Grid")]
        [SerializeField]
        private ScrollRect _scrollRect;

        [SerializeField]
        private GridLayoutGroup _layoutGroup;

        [Header("Detail Panel")]
        [SerializeField] private LocalizeStringEvent _detailRecipeName;
        [SerializeField] private Image _detailRecipeImage;
        [SerializeField] private TMP_Text _detailRecipePrice;
        [SerializeField] private Image[] _detailIngredientImages;

        private InputAction _selectTabAction;
        private InputAction _clickAction;
        private Button _lastSelectedButton;
        private RecipeSelectionButton _currentlyHighlightedButton;

        /// <summary>
        /// This is the last known content offset in pixels from the top; _hasSavedScrollPosition
        /// tells whether it holds a real value yet.
        /// </summary>
        private float _savedScrollOffsetY;
        private bool _hasSavedScrollPosition;
        /// <summary>
        /// Turned off while the panel is opening, so scroll events raised by the layout rebuild do
        /// not overwrite the saved offset, and turned back on by FinalizeOpenScrollSetup.
        /// </summary>
        private bool _trackScrollPosition = true;
        private bool _isRestoringScrollPosition;
        private bool _suppressScrollCallback;

        private readonly System.Collections.Generic.List<RecipeSelectionButton> _recipeButtons = new();

        private InputListener _inputListener;
        /// <summary>
        /// Starts at float.MinValue so that before the first open the grace check depends only on
        /// IsOpen.
        /// </summary>
        private float _panelOpenedAtTime = float.MinValue;
        private const float CloseInputGracePeriod = 0.1f;
        private bool _closeOnInteractQueued;

        public bool IsOpen => _recipeBookCanvas.gameObject.activeSelf;
        public bool ShouldAutoFocusCurrentRecipeOnOpen { get; private set; }
        public Recipe CurrentRecipe => _cooker ? _cooker.CurrentRecipe : null;

        public event Action<Recipe> RecipeChanged;

        void Start()
        {
            _inputListener = InputListener.Instance;
            // Both the start and the end of the interaction call TogglePanel, which flips the
            // panel based on the canvas's current active state.
            _interactionModule.OnInteractStarted.AddListener(TogglePanel);
            _interactionModule.OnInteractEnd.AddListener(TogglePanel);

            if (_inputListener != null)
            {
                _inputListener.InteractStarted += OnInteractStarted;
            }

            if (_cooker != null)
            {
                _cooker.RecipeChanged += OnCookerRecipeChanged;
            }

            PopulateRecipeButtons();
            _scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
            _recipeBookCanvas.gameObject.SetActive(false);
            _exclamationMark.gameObject.SetActive(false);
            _ingredientsView.View = _cooker;

            // With no explicit bounds, the whole canvas rect is used for the click-outside test.
            if (_recipeBookBounds == null)
                _recipeBookBounds = _recipeBookCanvas.transform as RectTransform;
        }

        void OnDisable()
        {
            if (_selectTabAction != null)
                _selectTabAction.performed -= OnSelectTab;

            _selectTabAction = null;
        }

        void Update()
        {
            if (!CanCloseFromDirectInput()) return;

            // The pattern match continues only when a mouse exists and its left button went down
            // this frame, binding it as mouse.
            if (Mouse.current is not { leftButton: { wasPressedThisFrame: true } } mouse) return;

            if (IsPointerInsideRecipeBook(mouse.position.ReadValue())) return;

            ForceClosePanel();
        }

        void OnDestroy()
        {
            _interactionModule.OnInteractStarted.RemoveListener(TogglePanel);
            _interactionModule.OnInteractEnd.RemoveListener(TogglePanel);

            if (_inputListener != null)
            {
                _inputListener.InteractStarted -= OnInteractStarted;
            }

            if (_cooker != null)
            {
                _cooker.RecipeChanged -= OnCookerRecipeChanged;
            }

            if (_scrollRect != null)
            {
                _scrollRect.onValueChanged.RemoveListener(OnScrollValueChanged);
            }
        }

        /// <summary>
        /// Takes the layout group's children in order, up to 16. Children without the component are
        /// skipped, so list positions shift after a gap. Buttons beyond the number of recipes are
        /// still added but keep their serialized recipe. The list order is what the row and group
        /// math relies on.
        /// </summary>
        private void PopulateRecipeButtons()
        {
            _recipeButtons.Clear();
            var recipes = KitchenManager.Instance.Recipes;
            for (int i = 0; i < _layoutGroup.transform.childCount && i < TotalRecipes; i++)
            {
                var button = _layoutGroup.transform.GetChild(i).GetComponent<RecipeSelectionButton>();

                if (button == null) continue;
                if (i < recipes.Length) button.Initialize(recipes[i]);

                _recipeButtons.Add(button);
            }
        }

        public void OnNewRecipesUnlocked()
        {
            _exclamationMark.gameObject.SetActive(true);
        }

        public void TogglePanel()
        {
            bool opening = !_recipeBookCanvas.gameObject.activeSelf;
            // The && short-circuits, so the cooker's pending auto-center request is consumed only
            // on the open path.
            bool centerCurrentRecipe = opening && _cooker != null && _cooker.ConsumePendingRecipeBookAutoCenter();

            if (!opening)
            {
                SaveCurrentScrollPosition();
                ShouldAutoFocusCurrentRecipeOnOpen = false;
                _trackScrollPosition = true;
            }

            // The player cannot move while the book is open, and movement returns on close.
            PlayerKitchenController.Instance.PlayerMovement.enabled = !opening;
            _recipeBookCanvas.gameObject.SetActive(opening);

            if (opening)
            {
                // Tracking stays off until the deferred setup below finishes.
                _trackScrollPosition = false;
                ShouldAutoFocusCurrentRecipeOnOpen = _cooker.CurrentRecipe != null;
                _panelOpenedAtTime = Time.unscaledTime;
                _cooker.OnStartRecipeSelection();
                _ingredientsView.RebindCurrentRecipe();
                _exclamationMark.gameObject.SetActive(false);

                foreach (var btn in _recipeButtons)
                {
                    btn.RefreshVisuals();
                }

                // A current recipe takes priority: it is highlighted, detailed and scrolled to,
                // optionally centered. Without one, the saved offset is restored if any exists.
                // Otherwise only the focus and tracking setup runs.
                if (_cooker.CurrentRecipe != null)
                {
                    SyncHighlightedRecipeButton(_cooker.CurrentRecipe);
                    ShowRecipeDetails(_cooker.CurrentRecipe);
                    ScrollToRecipeDeferred(_cooker.CurrentRecipe, centerCurrentRecipe).Forget();
                }
                else if (_hasSavedScrollPosition)
                {
                    RestoreScrollPositionDeferred().Forget();
                }
                else
                {
                    FinalizeOpenScrollSetupDeferred().Forget();
                }
            }
        }

        /// <summary>
        /// Does nothing when the panel is closed. It drops the UI selection it last recorded, then
        /// hands the close to the interaction module instead of deactivating the canvas here.
        /// </summary>
        public void ForceClosePanel()
        {
            if (!IsOpen) return;

            if (_lastSelectedButton)
            {
                EventSystem.current.SetSelectedGameObject(null);
                _lastSelectedButton = null;
            }

            _interactionModule.InteractCanceled();
        }

        void ForceClosePanel(InputAction.CallbackContext context)
        {
            ForceClosePanel();
        }

        private void OnInteractStarted()
        {
            if (!CanCloseFromDirectInput() || _closeOnInteractQueued) return;

            // Queued for the next frame and checked again there, so a press seen while the panel
            // is not ready does not close it later by mistake.
            ClosePanelOnNextFrame().Forget();
        }

        private bool CanCloseFromDirectInput()
        {
            // Unscaled time keeps the 0.1 s grace period running even if timeScale is zero.
            // Example: opened at 10.00, a press at 10.05 is ignored and one at 10.15 may close the
            // panel.
            return IsOpen &&
                   Time.unscaledTime - _panelOpenedAtTime > CloseInputGracePeriod &&
                   (PauseMenu.Instance == null || !PauseMenu.Instance.IsOpen);
        }

        private bool IsPointerInsideRecipeBook(Vector2 pointerPosition)
        {
            if (_recipeBookBounds == null) return false;

            // RectTransformUtility expects a null camera for screen-space overlay canvases and the
            // canvas's world camera for the other render modes.
            Camera eventCamera = _recipeBookCanvas != null && _recipeBookCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _recipeBookCanvas.worldCamera
                : null;

            return RectTransformUtility.RectangleContainsScreenPoint(_recipeBookBounds, pointerPosition, eventCamera);
        }

        private async UniTaskVoid ClosePanelOnNextFrame()
        {
            // The flag stops extra interact presses during the wait from queuing more closes.
            _closeOnInteractQueued = true;
            await UniTask.NextFrame();
            _closeOnInteractQueued = false;

            if (CanCloseFromDirectInput())
            {
                ForceClosePanel();
            }
        }

        public void SelectRecipe(Recipe recipe)
        {
            // Asks the cooker only for an actual change; SetRecipe runs asynchronously and is not
            // awaited, and the cooker reports back through RecipeChanged.
            if (_cooker.CurrentRecipe != recipe)
            {
                _cooker.SetRecipe(recipe).Forget();
            }
        }

        private void OnCookerRecipeChanged(Recipe recipe)
        {
            RecipeChanged?.Invoke(recipe);
        }

        public void OnRecipeButtonClicked(RecipeSelectionButton button, Recipe recipe)
        {
            SetHighlightedRecipeButton(button);
            SelectRecipe(recipe);
            ShowRecipeDetails(recipe);
        }

        private void SyncHighlightedRecipeButton(Recipe recipe)
        {
            var button = FindButtonForRecipe(recipe);
            SetHighlightedRecipeButton(button);
        }

        private RecipeSelectionButton FindButtonForRecipe(Recipe recipe)
        {
            if (!recipe) return null;

            for (int i = 0; i < _recipeButtons.Count; i++)
            {
                if (_recipeButtons[i].Recipe == recipe)
                {
                    return _recipeButtons[i];
                }
            }

            return null;
        }

        private void SetHighlightedRecipeButton(RecipeSelectionButton button)
        {
            if (_currentlyHighlightedButton != null && _currentlyHighlightedButton != button)
            {
                _currentlyHighlightedButton.SetHighlight(false);
            }

            _currentlyHighlightedButton = button;

            if (_currentlyHighlightedButton != null)
            {
                _currentlyHighlightedButton.SetHighlight(true);
            }
        }

        private void ShowRecipeDetails(Recipe recipe)
        {
            if (_detailRecipeName != null) _detailRecipeName.StringReference = recipe.RecipeName;
            if (_detailRecipeImage != null) _detailRecipeImage.sprite = recipe.Icon;
            // recipe is dereferenced without a check, so it must be non-null. The price is what a
            // Dish of this recipe built with 0 is worth, formatted with "N0" as a whole number
            // with culture group separators.
            if (_detailRecipePrice != null) _detailRecipePrice.text = new Dish(recipe, 0).SellingValue().ToString("N0");
        }

        private async UniTaskVoid ScrollToRecipeDeferred(Recipe recipe, bool centerInViewport = false)
        {
            // Waiting two end-of-frames lets the newly activated canvas lay out; the forced update
            // and rebuild then make sure the rect sizes used by the offset math are current.
            await UniTask.WaitForEndOfFrame();
            await UniTask.WaitForEndOfFrame();

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);
            ScrollToRecipe(recipe, centerInViewport);
            await UniTask.NextFrame();
            // Focus and tracking are set up one frame after the scroll is applied.
            FinalizeOpenScrollSetup();
        }

        private async UniTaskVoid RestoreScrollPositionDeferred()
        {
            await UniTask.WaitForEndOfFrame();
            await UniTask.WaitForEndOfFrame();

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);
            // The saved offset is applied once right after the rebuild and again a frame later,
            // before tracking resumes.
            RestoreSavedScrollPosition();
            await UniTask.NextFrame();
            RestoreSavedScrollPosition();
            FinalizeOpenScrollSetup();
        }

        private async UniTaskVoid FinalizeOpenScrollSetupDeferred()
        {
            await UniTask.WaitForEndOfFrame();
            await UniTask.WaitForEndOfFrame();
            FinalizeOpenScrollSetup();
        }

        private void FinalizeOpenScrollSetup()
        {
            // The offset reached by whichever opening branch ran becomes the saved position, and
            // tracking resumes from here.
            SaveCurrentScrollPosition();
            ShouldAutoFocusCurrentRecipeOnOpen = false;
            _trackScrollPosition = true;

            var eventSystem = EventSystem.current;
            // this == null catches a destroyed component when this runs as an awaited
            // continuation; in that case, or when the selector is inactive, no focus is set.
            if (eventSystem == null || this == null || !isActiveAndEnabled)
            {
                return;
            }

            // Focus goes to the highlighted button, or else to the first grid button, so at least
            // one button must be populated.
            eventSystem.SetSelectedGameObject(_currentlyHighlightedButton
                ? _currentlyHighlightedButton.gameObject
                : _recipeButtons[0].Button.gameObject);
        }

        private void ScrollToRecipe(Recipe recipe, bool centerInViewport = false)
        {
            // Find the index of the recipe in the button list
            int recipeIndex = -1;
            for (int i = 0; i < _recipeButtons.Count; i++)
            {
                if (_recipeButtons[i].Recipe == recipe)
                {
                    recipeIndex = i;
                    break;
                }
            }

            // Calculate the row index
            int rowIndex = recipeIndex >= 0 ? recipeIndex / Columns : 0;

            // Calculate the target tab index
            int targetTabIndex = recipeIndex >= 0 ? recipeIndex / RecipesPerGroup : 0;

            float anchoredOffsetY = centerInViewport
                ? GetCenteredScrollOffsetYForRow(rowIndex)
                : GetScrollOffsetYForRowTop(rowIndex);

            SetScrollOffsetY(anchoredOffsetY);
            SaveCurrentScrollPosition();
            SetActiveTabWithoutNotify(targetTabIndex);
        }

        public void ScrollToGroup(int groupIndex)
        {
            // Out-of-range input is clamped to 0 to 3. Example: group 2 starts at index 8, so it
            // scrolls to row 4.
            groupIndex = Mathf.Clamp(groupIndex, 0, GroupCount - 1);
            // First recipe in the group is at index groupIndex * RecipesPerGroup
            // Convert to row: divide by columns
            int targetRowIndex = (groupIndex * RecipesPerGroup) / Columns;
            SetScrollOffsetY(GetScrollOffsetYForRowTop(targetRowIndex));
            SaveCurrentScrollPosition();
            SetActiveTabWithoutNotify(groupIndex);
        }

        /// <summary>
        /// Scrolls as little as possible to bring the button's whole row into view, then syncs the
        /// tabs.
        /// </summary>
        public void EnsureButtonVisible(RecipeSelectionButton button)
        {
            if (button == null || _scrollRect == null || _scrollRect.content == null || _scrollRect.viewport == null || _layoutGroup == null)
            {
                return;
            }

            int index = _recipeButtons.IndexOf(button);
            if (index < 0)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);

            int row = index / Columns;
            float rowTop = GetRowTopPixels(row);
            float rowBottom = rowTop + _layoutGroup.cellSize.y;
            float viewTop = GetCurrentScrollOffsetY();
            float viewBottom = viewTop + _scrollRect.viewport.rect.height;

            float newOffsetY = viewTop;
            if (rowTop < viewTop)
            {
                newOffsetY = rowTop;
            }
            else if (rowBottom > viewBottom)
            {
                // Example: cell height 100, spacing 10, top padding 20, viewport 300, view at 0.
                // Index 6 is row 3, whose top is 350 and bottom 450, which is past 300, so the
                // offset becomes 150.
                newOffsetY = rowBottom - _scrollRect.viewport.rect.height;
            }

            SetScrollOffsetY(newOffsetY);
            SaveCurrentScrollPosition();
            SetActiveTabWithoutNotify(GetNearestGroupForScrolledPixels(GetCurrentScrollOffsetY()));
        }

        private void OnScrollValueChanged(Vector2 scrollPos)
        {
            // The save runs before the suppression check, so it happens even for offsets set in
            // code.
            if (_trackScrollPosition && !_isRestoringScrollPosition)
            {
                SaveCurrentScrollPosition();
            }

            // While SetScrollOffsetY has the flag raised, only the tab sync is skipped.
            if (_suppressScrollCallback)
            {
                return;
            }

            // Determine which group is most in view based on scroll position
            int activeIndex = GetNearestGroupForScrolledPixels(GetCurrentScrollOffsetY());
            SetActiveTabWithoutNotify(activeIndex);
        }

        private void RestoreSavedScrollPosition()
        {
            if (!_hasSavedScrollPosition || _scrollRect == null)
            {
                return;
            }

            // The flag keeps OnScrollValueChanged from saving during the restore.
            _isRestoringScrollPosition = true;
            SetScrollOffsetY(_savedScrollOffsetY);
            _isRestoringScrollPosition = false;

            SetActiveTabWithoutNotify(GetNearestGroupForScrolledPixels(GetCurrentScrollOffsetY()));
        }

        private void SaveCurrentScrollPosition()
        {
            if (_scrollRect == null)
            {
                return;
            }

            _savedScrollOffsetY = GetCurrentScrollOffsetY();
            _hasSavedScrollPosition = true;
        }

        private float GetCurrentScrollOffsetY()
        {
            if (_scrollRect == null || _scrollRect.content == null)
            {
                return 0f;
            }

            // anchoredPosition.y grows as the content moves up, so it is read directly as pixels
            // scrolled from the top.
            return ClampScrollOffsetY(_scrollRect.content.anchoredPosition.y);
        }

        private float ClampScrollOffsetY(float offsetY)
        {
            if (_scrollRect == null || _scrollRect.content == null || _scrollRect.viewport == null)
            {
                return 0f;
            }

            float contentHeight = _scrollRect.content.rect.height;
            float viewHeight = _scrollRect.viewport.rect.height;
            // Example: content 900 and viewport 300 give a range of 0 to 600. Content shorter than
            // the viewport gives a maximum of 0, which pins the offset to the top.
            float maxOffset = Mathf.Max(0f, contentHeight - viewHeight);
            return Mathf.Clamp(offsetY, 0f, maxOffset);
        }

        private int GetNearestGroupForScrolledPixels(float scrolledPixels)
        {
            int nearestGroup = 0;
            float nearestDistance = float.MaxValue;
            // Picks the group whose first row's top is closest to the view top, with ties going to
            // the lower group because of the strict <. Example with the metrics above: group tops
            // are 0, 240, 460 and 680, so a view top of 300 gives distances 300, 60, 160 and 380,
            // and the result is group 1.
            float currentViewTop = ClampScrollOffsetY(scrolledPixels);

            for (int i = 0; i < GroupCount; i++)
            {
                int row = (i * RecipesPerGroup) / Columns;
                float rowTop = GetRowTopPixels(row);

                float distance = Mathf.Abs(currentViewTop - rowTop);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestGroup = i;
                }
            }

            return nearestGroup;
        }

        private float GetScrollOffsetYForRowTop(int row)
        {
            return ClampScrollOffsetY(GetRowTopPixels(row));
        }

        private float GetCenteredScrollOffsetYForRow(int row)
        {
            if (_scrollRect == null || _scrollRect.viewport == null)
            {
                return 0f;
            }

            float rowTop = GetRowTopPixels(row);
            // Example: a row top of 240 with cell height 100 has its center at 290. A 300 px
            // viewport gives 290 - 150 = 140 before clamping.
            float rowCenter = rowTop + (_layoutGroup.cellSize.y * 0.5f);
            float viewportHalfHeight = _scrollRect.viewport.rect.height * 0.5f;

            return ClampScrollOffsetY(rowCenter - viewportHalfHeight);
        }

        private void SetScrollOffsetY(float offsetY)
        {
            if (_scrollRect == null || _scrollRect.content == null)
            {
                return;
            }

            _suppressScrollCallback = true;
            // The scroll rect's motion is stopped and its velocity zeroed so that leftover inertia
            // does not carry the content away from the offset set next.
            _scrollRect.StopMovement();
            _scrollRect.velocity = Vector2.zero;

            var position = _scrollRect.content.anchoredPosition;
            position.y = ClampScrollOffsetY(offsetY);
            _scrollRect.content.anchoredPosition = position;
            _suppressScrollCallback = false;
        }

        private float GetRowTopPixels(int row)
        {
            // Row 0 maps to 0 rather than to the top padding. From row 1 on, the padding is
            // included: row r lies at padding.top + r × (cell height + spacing).
            if (row == 0)
            {
                return 0f;
            }

            return _layoutGroup.padding.top + row * (_layoutGroup.cellSize.y + _layoutGroup.spacing.y);
        }

        private void SetActiveTabWithoutNotify(int activeIndex)
        {
            for (int i = 0; i < _categoryTabs.Length; i++)
            {
                // Uses each tab's SetIsOnWithoutNotify so the tab's own callbacks stay quiet. An
                // index outside the tabs turns every tab off.
                _categoryTabs[i].SetIsOnWithoutNotify(i == activeIndex);
            }
        }

        public void OnButtonSelected(Button button)
        {
            // ForceClosePanel reads this to decide whether to clear the EventSystem selection.
            _lastSelectedButton = button;
        }

        public void OnButtonDeselected()
        {
        }

        private void OnSelectTab(InputAction.CallbackContext context)
        {
            // The action's value is read as a group index, and ScrollToGroup clamps it.
            ScrollToGroup(context.ReadValue<int>());
        }
    }
}
