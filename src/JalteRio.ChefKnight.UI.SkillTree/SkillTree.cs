/*
 * Shows a progression skill tree as UI: one skill view per tree node, placed at that node's
 * position, plus one arrow from each parent's view to its child's view. On enable it sizes the
 * saved skill levels to the tree, builds the views and arrows, subscribes to inventory and
 * purchase events, locks purchase input briefly and restores the keyboard or gamepad selection. On
 * disable it unsubscribes and flushes any pending save. Skill and arrow views are looked up by a
 * node handle cast to int, so a node's view must sit at that index.
 */
namespace JalteRio.ChefKnight.UI.SkillTree
{
    using System;
    using System.Linq;
    using JalteRio.ChefKnight.Economy;
    using JalteRio.ChefKnight.IO;
    using JalteRio.ChefKnight.Progression;
    using JalteRio.Utils;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class SkillTree : UIBehaviour, IViewAble<Progression.SkillTree>
    {
        [SerializeField]
        Progression.SkillTree _skillTree;
        [SerializeField]
        ViewAbleCollection<SkillView, RectTransform, SkillViewData> _skillViews;
        [SerializeField]
        ViewAbleCollection<ParentArrow, RectTransform, ParentArrowViewData> _arrowViews;
        [SerializeField]
        ScrollRect _scrollRect;
        /// <summary>
        /// Seconds of unscaled time, so the lock still runs out when the time scale is zero.
        /// </summary>
        [SerializeField, Min(0)]
        float _purchaseInputLockDuration = 0.1f;

        /// <summary>
        /// Index into SkillViews rather than a reference. It starts at 0, so the first enable tries
        /// the first view.
        /// </summary>
        int _lastSelectedSkillIndex;
        float _purchaseInputLockedUntil;

        public ReadOnlySpan<SkillView> SkillViews => _skillViews.AsSpan();
        public ReadOnlySpan<ParentArrow> ArrowViews => _arrowViews.AsSpan();

        /// <summary>
        /// For example, enabling at unscaled time 5.0 with the default 0.1 keeps this true until
        /// 5.1.
        /// </summary>
        public bool PurchaseInputLocked => UnityEngine.Time.unscaledTime < _purchaseInputLockedUntil;

        /// <summary>
        /// Returns the handler's field by reference, so calls made through it act on the stored
        /// data itself.
        /// </summary>
        ref SaveData Save => ref SaveDataHandler.Instance.data;

        public Progression.SkillTree View
        {
            get => _skillTree;
            // Assigning a tree rebuilds every view and arrow at once.
            set
            {
                _skillTree = value;
                RefreshTreeView();
            }
        }

        protected override void OnEnable()
        {
            // Without a save handler nothing is built or subscribed and no input lock is set.
            if (!SaveDataHandler.Instance)
            {
                return;
            }

            // Must run before RefreshTreeView, because each SkillViewData reads a level for its
            // node from this array.
            Save.EnsureSkillLevelsSize(_skillTree.Count);

            RefreshTreeView();
            PlayerInventory.Instance.InventoryChanged += InventoryChanged;
            PurchaseSkill.OnSkillPurchased += SkillPurchased;

            // The lock starts after the refresh, so it covers the first moments after the tree
            // opens.
            _purchaseInputLockedUntil = UnityEngine.Time.unscaledTime + _purchaseInputLockDuration;
            SelectRestoredSkill();
        }

        protected override void OnDisable()
        {
            PlayerInventory.Instance.InventoryChanged -= InventoryChanged;
            PurchaseSkill.OnSkillPurchased -= SkillPurchased;

            if (SaveDataHandler.Instance)
            {
                SaveDataHandler.Instance.FlushPendingSave();
            }
        }

        private void RefreshTreeView()
        {
            ReadOnlySpan<SkillView> views = _skillViews.SetViews(_skillTree.Select(node => new SkillViewData(node, Save.skillLevels)));
            RefreshPositions(views);
            RefreshArrows(views);
        }

        private void RefreshArrows(ReadOnlySpan<SkillView> views)
        {
            // Hides every arrow first, so only arrows whose node has a parent and two active
            // endpoints end up shown.
            _arrowViews.DisableAll();

            foreach (var view in views)
            {
                RefreshArrow(view);
            }
        }

        private void RefreshArrows()
        {
            RefreshArrows(_skillViews.AsSpan());
        }

        private void RefreshPositions(ReadOnlySpan<SkillView> views)
        {
            foreach (var view in views)
            {
                var nodeHandle = view.View.skillNode;
                view.transform.localPosition = nodeHandle.Value.position;
            }
        }

        private void RefreshArrow(SkillView view)
        {
            var child = view.View.skillNode;
            var parent = child.Parent;

            if (!parent)
            {
                return;
            }

            // Resolve UI RectTransform endpoints from the skill nodes.
            Transform fromT = view.transform;
            // The parent handle cast to int indexes the parent's skill view.
            Transform toT = _skillViews.AsSpan()[(int)parent].transform;

            // This returns before the arrow is touched, so an arrow skipped here keeps whatever
            // state it had.
            if (!toT.gameObject.activeInHierarchy || !fromT.gameObject.activeInHierarchy)
                return;

            // Arrows are indexed by the child node, giving each node at most one incoming arrow.
            var arrow = _arrowViews.GetViewAble((int)child);
            arrow.View = new ParentArrowViewData(toT, fromT, child.Value.incomingConnectionShape);

            // Views whose visual state is overridden keep their own colors.
            if (!arrow.VisualStateOverridden)
            {
                arrow.ApplyConnectionColors(view.LockedConnectionColor, view.ConnectionColor);
            }

            arrow.gameObject.SetActive(true);
        }

        private void SkillPurchased(PurchaseSkill.Event @event)
        {
            // A depth of 2 refreshes the purchased node, its children and its grandchildren.
            RefreshNode(@event.skill, 2);
        }

        private void InventoryChanged(ItemUnion _, ulong __)
        {
            // Only redraws the arrows and does not rebuild the skill views.
            RefreshArrows();
        }

        /// <summary>
        /// If the view is not in the list, the previously remembered index is kept.
        /// </summary>
        public void RememberSelectedSkill(SkillView skillView)
        {
            ReadOnlySpan<SkillView> views = SkillViews;

            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] == skillView)
                {
                    _lastSelectedSkillIndex = i;
                    return;
                }
            }
        }

        private void SelectRestoredSkill()
        {
            EventSystem currentEventSystem = EventSystem.current;

            if (!currentEventSystem)
            {
                return;
            }

            // Falls back to the first selectable view. If there is none, the current selection is
            // left unchanged.
            if (!TryGetSelectableSkillView(_lastSelectedSkillIndex, out SkillView selectedSkillView))
            {
                selectedSkillView = GetFirstSelectableSkillView();
            }

            if (selectedSkillView)
            {
                currentEventSystem.SetSelectedGameObject(selectedSkillView.gameObject);
            }
        }

        private bool TryGetSelectableSkillView(int index, out SkillView skillView)
        {
            ReadOnlySpan<SkillView> views = SkillViews;

            if (index >= 0 && index < views.Length)
            {
                skillView = views[index];
                return skillView && skillView.CanReceiveSelection;
            }

            skillView = null;
            return false;
        }

        private SkillView GetFirstSelectableSkillView()
        {
            ReadOnlySpan<SkillView> views = SkillViews;

            for (int i = 0; i < views.Length; i++)
            {
                SkillView skillView = views[i];
                if (skillView && skillView.CanReceiveSelection)
                {
                    return skillView;
                }
            }

            return null;
        }

        public void RefreshNode(Tree<Skill>.NodeHandle skillNode, uint depth = 1)
        {
            RefreshNodeInternal(skillNode, Save.skillLevels, depth);
        }

        /// <summary>
        /// Depth counts levels below this node. With depth 1, each child is refreshed with depth 0
        /// and the recursion stops there.
        /// </summary>
        private void RefreshNodeInternal(Tree<Skill>.NodeHandle skillNode, byte[] currentLevels, uint depth = 1)
        {
            var view = _skillViews.GetViewAble((int)skillNode);
            view.View = new SkillViewData(skillNode, currentLevels);
            RefreshArrow(view);
            if (depth == 0)
                return;
            foreach (var child in skillNode.Children())
            {
                RefreshNodeInternal(child, currentLevels, depth - 1);
            }
        }
    }
}
