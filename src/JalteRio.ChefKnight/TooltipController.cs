/*
 * Shows a single skill tooltip next to a hovered UI item and keeps it attached to the item's
 * top-left corner with an async loop that runs after each late update. Showing stores the skill
 * handle, fills the view, forces a layout pass and starts the follow loop. Hide cancels the loop
 * through the stored cancellation source. Tooltips are blocked from run start until run end, and
 * they refresh in place when the displayed skill is purchased.
 */
using System.Threading;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public partial class TooltipController : MonoBehaviour
    {
        [SerializeField] private TooltipView _toolip;
        [SerializeField] private Vector2 pixelOffset = new(6f, -6f);
        private Canvas _canvas;
        private RectTransform _canvasRect;

        public static TooltipController Instance { get; private set; }
        private RectTransform ToolTipTrans => _toolip.transform as RectTransform;
        /// <summary>
        /// The skill currently displayed, so that refreshes apply only to the matching tooltip.
        /// </summary>
        private Tree<Skill>.NodeHandle _currentKey;
        /// <summary>
        /// When false, ShowFor does nothing; run events and ToggleCanDisplay switch it.
        /// </summary>
        private bool _canDisplay;
        /// <summary>
        /// Holds the cancellation source for the current follow loop; Hide cancels it to end the
        /// loop.
        /// </summary>
        private CancellationTokenSource _followCTS;

        private void Awake()
        {
            // Only the first instance is kept; any other destroys its GameObject before it
            // subscribes to anything.
            if (Instance && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            _canvas = GetComponentInParent<Canvas>();
            _canvasRect = _canvas.GetComponent<RectTransform>();
            _canDisplay = true;

            KitchenUIManager.OnUpgradeScreenClosed += OnUpgradeScreenClosed;
            PurchaseSkill.OnSkillPurchased += OnSkillPurchased;
            RunManager.OnRunStarted += OnRunStarted;
            RunManager.OnRunEnded += OnRunEnded;
        }

        private void OnDestroy()
        {
            KitchenUIManager.OnUpgradeScreenClosed -= OnUpgradeScreenClosed;
            PurchaseSkill.OnSkillPurchased -= OnSkillPurchased;
            RunManager.OnRunStarted -= OnRunStarted;
            RunManager.OnRunEnded -= OnRunEnded;
        }

        void OnUpgradeScreenClosed() => Hide();
        void OnRunStarted()
        {
            Hide();
            _canDisplay = false;
        }
        void OnRunEnded()
        {
            _canDisplay = true;
        }

        public void ShowFor(RectTransform itemRect, Tree<Skill>.NodeHandle skill, byte stacks)
        {
            // Nothing is shown if the view or target is missing, or if display is blocked.
            if (!_toolip || !itemRect || !_canDisplay) return;

            _currentKey = skill;
            _toolip.SetData(skill, stacks);
            Visible = true;
            // Rebuilds the layout right away, so the tooltip's size is correct from the first
            // frame it follows.
            ForceLayoutPass();
            FollowAsync(_canvas, ToolTipTrans, itemRect, pixelOffset, this.GetCancellationTokenSource(ref _followCTS))
                .Forget();
        }

        void OnSkillPurchased(PurchaseSkill.Event purchaseEvent)
        {
            // Updates only if the purchased skill is the one being shown, but the purchase
            // feedback plays either way.
            Refresh(purchaseEvent.skill, purchaseEvent.newLevel);
            _toolip.OnPurchase();
        }

        public void Refresh(Tree<Skill>.NodeHandle skill, byte stacks)
        {
            if (!IsShowingItem(skill)) return;
            _toolip.SetData(skill, stacks);
            ForceLayoutPass();
        }

        public void Hide()
        {
            Visible = false;
            _currentKey = default;
            _followCTS?.TryCancel();
        }

        public void ToggleCanDisplay() => _canDisplay = !_canDisplay;

        /// <summary>
        /// A hidden tooltip never matches, because Hide also clears the current key.
        /// </summary>
        private bool IsShowingItem(Tree<Skill>.NodeHandle skill) => Visible && _currentKey == skill;

        /// <summary>
        /// Runs at PostLateUpdate, after movement and layout, and converts the target's top-left
        /// corner to a screen point plus the offset, then into the follower's parent space. An
        /// overlay canvas uses a null camera, as the conversion methods expect. The loop ends when
        /// the token is cancelled.
        /// </summary>
        static async UniTask FollowAsync(Canvas canvas, RectTransform follower, RectTransform target,
            Vector2 offset, CancellationToken cancellationToken)
        {
            var parent = follower.parent as RectTransform;
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            while (!cancellationToken.IsCancellationRequested)
            {
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, cancellationToken);

                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(cam, GetTopLeftWorldPosition(target)) + offset;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, cam, out var localPoint))
                    follower.anchoredPosition = localPoint;
            }
        }

        private void ForceLayoutPass()
        {
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(ToolTipTrans);
        }

        bool Visible
        {
            get => _toolip.gameObject.activeSelf;
            set => _toolip.gameObject.SetActive(value);
        }

        /// <summary>
        /// For a rect of 100×50 with a centred pivot, the local top-left is (-50, 25), which is
        /// then transformed to world space.
        /// </summary>
        internal static Vector2 GetTopLeftWorldPosition(RectTransform rt)
        {
            Rect rect = rt.rect;
            var localTopLeft = new Vector2(rect.x, rect.yMax);
            return rt.localToWorldMatrix.MultiplyPoint(localTopLeft);
        }
    }
}
