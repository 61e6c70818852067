/*
 * Animates the skill tree when a skill is bought. The bought skill and an optional parent
 * transform pulse in scale and rotation. On a first purchase, each child arrow fills in turn
 * before that child appears, and then the child's preview-only children fade in with their own
 * arrows. The purchase handler stages all affected children and grandchildren before any delay.
 * Each sequence then finalizes its nodes, either normally or snapped to their end state on
 * cancellation or early return, and OnDisable cancels the session and flushes whatever is still
 * staged.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    /// <summary>
    /// Replays newly unlocked branches.
    /// Child unlocks, peer fill timing, and locked-child reveals are staged here
    /// so gameplay refreshes do not briefly expose the next tree state.
    /// </summary>
    [RequireComponent(typeof(SkillTree))]
    [DefaultExecutionOrder(1)]
    public class SkillTreeAnimations : MonoBehaviour
    {
        /// <summary>
        /// Alpha for arrows leading to preview-only skills, both at rest and as the end value of a
        /// locked-child reveal.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _previewArrowAlpha = 0.35f;
        /// <summary>
        /// Stagger between sibling unlock sequences: with 0.08 the third child (index 2) starts
        /// after 0.16 s.
        /// </summary>
        [SerializeField, Min(0f)] private float _childUnlockStartInterval = 0.08f;
        [SerializeField, Min(0f)] private float _lockedChildRevealStartInterval = 0.05f;

        /// <summary>
        /// Source of the skill views and arrow views, both indexed by the integer value of a node
        /// handle.
        /// </summary>
        [SerializeField] private SkillTree _skillTree;
        /// <summary>
        /// Optional; when set it pulses on every purchase, and its localScale is restored on
        /// disable.
        /// </summary>
        [SerializeField] private Transform _parent;

        [SerializeField] private SerializableMotionSettings<Vector2, NoOptions> _parentMotion;

        [SerializeField] private SerializableMotionSettings<Vector2, NoOptions> _skillPurchaseMotion;

        [SerializeField] private SerializableMotionSettings<Vector2, NoOptions> _childrenAppearMotion;

        [SerializeField] private SerializableMotionSettings<float, NoOptions> _skillPurchaseRotationMotion;

        [SerializeField] private SerializableMotionSettings<float, NoOptions> _childrenAppearRotationMotion;

        [SerializeField] private SerializableMotionSettings<float, NoOptions> _arrowAppearAnimation;

        [SerializeField] private SerializableMotionSettings<float, NoOptions> _lockedChildArrowRevealAnimation;

        /// <summary>
        /// Shared offset for every grandchild reveal, counted from the moment the parent child
        /// appears: with 0.1 and an interval of 0.05, three reveals start at 0.1, 0.15 and 0.2 s.
        /// </summary>
        [SerializeField, Min(0f)] private float _lockedChildRevealStartDelay;

        /// <summary>
        /// Per-enable session; cancelling it stops every fill, scale and rotation motion started
        /// while enabled.
        /// </summary>
        private CancellationTokenSource _animationSessionCts;
        /// <summary>
        /// Children whose unlock is pending; membership means FinalizeUnlockedChild has not yet run
        /// for that node.
        /// </summary>
        private readonly HashSet<Tree<Skill>.NodeHandle> _stagedUnlockedChildren = new();
        /// <summary>
        /// Preview-only grandchildren held hidden until their reveal runs or is flushed.
        /// </summary>
        private readonly HashSet<Tree<Skill>.NodeHandle> _stagedLockedReveals = new();
        /// <summary>
        /// Scale of _parent before any pulse; the flag lets a later call capture it if _parent was
        /// missing in Awake.
        /// </summary>
        private Vector3 _parentBaseScale = Vector3.one;
        private bool _hasCachedParentScale;

        /// <summary>
        /// Falls back to the destroy token while no session exists, so motions started without a
        /// session still stop when the object is destroyed.
        /// </summary>
        private CancellationToken AnimationSessionToken => _animationSessionCts?.Token ?? destroyCancellationToken;

        private void Awake()
        {
            CacheParentScale();
        }

        private void OnEnable()
        {
            // A fresh session replaces any leftover one before purchase events can arrive.
            ResetAnimationSession();
            PurchaseSkill.OnSkillPurchased += SkillPurchased;
            // Re-syncs arrow colors and alphas with the current unlock state, since staged state
            // was flushed on the last disable.
            ApplyArrowPreviewState();
        }

        private void OnDisable()
        {
            PurchaseSkill.OnSkillPurchased -= SkillPurchased;
            // Cancelling stops the running motions, and ClearStagedState then snaps any node still
            // staged to its end state, so nothing stays hidden or locked after disable.
            CancelAnimationSession();
            ClearStagedState();
            ResetParentPresentation();
        }

        private void SkillPurchased(PurchaseSkill.Event @event)
        {
            // Purchases of skills whose view is missing or inactive get no feedback at all.
            if (!TryGetLiveSkillView(@event.skill, out SkillView skillView))
                return;

            skillView.PlayPurchaseFeedback();
            PlayScaleAndRotation(skillView.MotionTarget, _skillPurchaseMotion, _skillPurchaseRotationMotion);

            if (_parent)
                PlayScaleMotion(_parent, _parentMotion);

            // Only the first level (old level 0) opens the branch; later level-ups stop after the
            // pulse.
            if (@event.oldLevel != 0)
                return;

            var orderedChildren = GetChildrenClockwise(@event.skill);
            // Staging covers every child and grandchild before any sequence awaits, so all of them
            // are locked or hidden in this same frame.
            StagePurchasedBranch(orderedChildren);

            // Child i starts after i * _childUnlockStartInterval seconds, in clockwise order.
            for (var i = 0; i < orderedChildren.Count; i++)
                RunUnlockedChildSequence(orderedChildren[i], i * _childUnlockStartInterval).Forget();
        }

        private async UniTaskVoid RunUnlockedChildSequence(Tree<Skill>.NodeHandle child, float delay)
        {
            // Marks the point after which the grandchildren's own sequences take over their
            // finalization; before it, the finally block must release them.
            var lockedDescendantsStarted = false;

            try
            {
                if (delay > 0f)
                    await UniTask.WaitForSeconds(delay, cancellationToken: AnimationSessionToken);

                // An inactive view or arrow ends the sequence early; the finally block then snaps
                // the child and its staged grandchildren.
                if (!TryGetLiveSkillView(child, out SkillView childView) || !TryGetLiveArrow(child, out ParentArrow arrowView))
                    return;

                var unfilledColor = childView.LockedConnectionColor;
                var filledColor = childView.UnlockedConnectionColor;

                SetArrowAlpha(arrowView, 1f);
                arrowView.BeginUnlockFill(unfilledColor, filledColor);
                // Awaited so the child appears only once its arrow has filled; keepUnfilledVisible
                // leaves the locked color showing ahead of the fill.
                await PlayArrowFill(arrowView, _arrowAppearAnimation, unfilledColor, filledColor, 1f, keepUnfilledVisible: true, AnimationSessionToken);

                // The starting pose is applied before FinalizeUnlockedChild releases the view, and
                // that call skips the snap, so this pose is kept for the motion below.
                PrepareSkillMotion(childView, _childrenAppearMotion, _childrenAppearRotationMotion);
                FinalizeUnlockedChild(child, snapToEndState: false);

                childView.PlayRevealFeedback();
                PlayScaleAndRotation(childView.MotionTarget, _childrenAppearMotion, _childrenAppearRotationMotion);

                var lockedChildren = GetChildrenClockwise(child);
                // Set before the loop so that, once reveals are launched, the finally block leaves
                // the grandchildren to their own sequences.
                lockedDescendantsStarted = true;
                for (var i = 0; i < lockedChildren.Count; i++)
                    RunLockedChildRevealSequence(lockedChildren[i], _lockedChildRevealStartDelay + i * _lockedChildRevealStartInterval).Forget();
            }
            catch (System.OperationCanceledException)
            {
            }
            finally
            {
                // Still staged only when the normal finalize above did not run; the snap restores
                // the view's end presentation.
                if (_stagedUnlockedChildren.Contains(child))
                    FinalizeUnlockedChild(child, snapToEndState: true);

                if (!lockedDescendantsStarted)
                    FinalizeLockedRevealChildren(child, snapToEndState: true);
            }
        }

        private async UniTaskVoid RunLockedChildRevealSequence(Tree<Skill>.NodeHandle child, float delay)
        {
            try
            {
                if (delay > 0f)
                    await UniTask.WaitForSeconds(delay, cancellationToken: AnimationSessionToken);

                // Grandchildren that are no longer preview-only, or that lack a live view or
                // arrow, skip the animation and are snapped by the finally block.
                if (!TryGetLiveSkillView(child, out SkillView childView) || !childView.IsPreviewOnly || !TryGetLiveArrow(child, out ParentArrow arrowView))
                    return;

                // The arrow fills from a transparent copy of the locked color to the locked color
                // itself, so it draws in rather than changing hue.
                var filledColor = childView.LockedConnectionColor;
                var unfilledColor = filledColor;
                unfilledColor.a = 0f;

                SetArrowAlpha(arrowView, _previewArrowAlpha);
                arrowView.BeginUnlockFill(unfilledColor, filledColor);
                await PlayArrowFill(
                    arrowView,
                    _lockedChildArrowRevealAnimation,
                    unfilledColor,
                    filledColor,
                    _previewArrowAlpha,
                    keepUnfilledVisible: false,
                    AnimationSessionToken);

                FinalizeLockedReveal(child, snapToEndState: false);
                childView.PlayRevealFeedback();
                PlayScaleAndRotation(childView.MotionTarget, _childrenAppearMotion, _childrenAppearRotationMotion);
            }
            catch (System.OperationCanceledException)
            {
            }
            finally
            {
                if (_stagedLockedReveals.Contains(child))
                    FinalizeLockedReveal(child, snapToEndState: true);
            }
        }

        private async UniTask PlayArrowFill(
            ParentArrow arrowView,
            SerializableMotionSettings<float, NoOptions> animation,
            Color unfilledColor,
            Color filledColor,
            float alpha,
            bool keepUnfilledVisible,
            CancellationToken cancellationToken)
        {
            // Without keepUnfilledVisible the unfilled part starts fully transparent; for example,
            // (0.5, 0.5, 0.5, 1) becomes (0.5, 0.5, 0.5, 0).
            var startingUnfilledColor = keepUnfilledVisible
                ? unfilledColor
                : new Color(unfilledColor.r, unfilledColor.g, unfilledColor.b, 0f);

            SetArrowAlpha(arrowView, alpha);

            // The realtime scheduler makes the fill ignore Time.timeScale. The static lambda reads
            // everything from the tuple state and reapplies the alpha after each fill update, so
            // the arrow holds the requested alpha throughout.
            await LMotion.Create(animation)
                .WithScheduler(MotionScheduler.UpdateRealtime)
                .Bind((arrowView, startingUnfilledColor, filledColor, alpha), static (fillAmount, state) =>
                {
                    state.arrowView.SetFillColors(state.startingUnfilledColor, state.filledColor, fillAmount);
                    SetArrowAlpha(state.arrowView, state.alpha);
                })
                .ToUniTask(cancellationToken);
        }

        /// <summary>
        /// Snaps the target to the start values first, so both motions begin from their configured
        /// start pose.
        /// </summary>
        private void PlayScaleAndRotation(
            Transform target,
            SerializableMotionSettings<Vector2, NoOptions> scaleSettings,
            SerializableMotionSettings<float, NoOptions> rotationSettings)
        {
            PrepareTransform(target, scaleSettings, rotationSettings);
            PlayScaleMotion(target, scaleSettings);
            PlayRotationMotion(target, rotationSettings);
        }

        private void PlayScaleMotion(Transform target, SerializableMotionSettings<Vector2, NoOptions> settings)
        {
            // Zero-duration settings start no motion; when reached through PlayScaleAndRotation,
            // PrepareTransform has already placed the target at EndValue.
            if (!target || settings.Duration <= 0f)
                return;

            RunScaleMotion(target, settings, AnimationSessionToken).Forget();
        }

        private void PlayRotationMotion(Transform target, SerializableMotionSettings<float, NoOptions> settings)
        {
            if (!target || settings.Duration <= 0f)
                return;

            RunRotationMotion(target, settings, AnimationSessionToken).Forget();
        }

        /// <summary>
        /// Started without being awaited, so cancellation is swallowed here rather than surfacing
        /// as an unobserved exception.
        /// </summary>
        private async UniTaskVoid RunScaleMotion(Transform target, SerializableMotionSettings<Vector2, NoOptions> settings, CancellationToken cancellationToken)
        {
            try
            {
                await LMotion.Create(settings)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalScaleXY(target)
                    .ToUniTask(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Drives only the local Z Euler angle, leaving X and Y untouched.
        /// </summary>
        private async UniTaskVoid RunRotationMotion(Transform target, SerializableMotionSettings<float, NoOptions> settings, CancellationToken cancellationToken)
        {
            try
            {
                await LMotion.Create(settings)
                    .WithScheduler(MotionScheduler.UpdateRealtime)
                    .BindToLocalEulerAnglesZ(target)
                    .ToUniTask(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Sets each active arrow's colors and alpha from its child's current state. Root nodes
        /// have no arrow, and arrows flagged VisualStateOverridden keep their colors but still get
        /// their alpha.
        /// </summary>
        private void ApplyArrowPreviewState()
        {
            var skillViews = _skillTree.SkillViews;
            var arrowViews = _skillTree.ArrowViews;

            foreach (var skillView in skillViews)
            {
                if (!skillView || !skillView.gameObject.activeInHierarchy)
                    continue;

                var node = skillView.View.skillNode;
                if (!node)
                    continue;

                // Arrows share the skill views' indexing by node value.
                if (!node.Parent || !arrowViews.TryGetElement((int)node, out ParentArrow arrowView) || !arrowView || !arrowView.gameObject.activeInHierarchy)
                    continue;

                if (!arrowView.VisualStateOverridden)
                    arrowView.ApplyConnectionColors(skillView.LockedConnectionColor, skillView.ConnectionColor);

                SetArrowAlpha(arrowView, skillView.IsPreviewOnly ? _previewArrowAlpha : 1f);
            }
        }

        private void StagePurchasedBranch(List<Tree<Skill>.NodeHandle> orderedChildren)
        {
            foreach (var child in orderedChildren)
            {
                StageUnlockedChild(child);
                StageLockedDescendants(child);
            }
        }

        private void StageUnlockedChild(Tree<Skill>.NodeHandle child)
        {
            // A node already staged returns here, so it is not re-initialized.
            if (!_stagedUnlockedChildren.Add(child))
                return;

            // The view is locked even when no arrow exists for the node.
            if (TryGetSkillViewReference(child, out SkillView childView))
                childView.SetUnlockAnimationLocked(true);

            if (!TryGetArrowReference(child, out ParentArrow arrowView) || !TryGetSkillViewReference(child, out childView))
                return;

            // The arrow is reset to unfilled, running from the locked to the unlocked color, at
            // full alpha.
            arrowView.BeginUnlockFill(childView.LockedConnectionColor, childView.UnlockedConnectionColor);
            SetArrowAlpha(arrowView, 1f);
        }

        /// <summary>
        /// Stages only preview-only children of the given node. Each gets its reveal flag, its
        /// starting pose, and an arrow hidden at alpha 0 with a transparent unfilled color.
        /// </summary>
        private void StageLockedDescendants(Tree<Skill>.NodeHandle parent)
        {
            var orderedChildren = GetChildrenClockwise(parent);

            foreach (var child in orderedChildren)
            {
                if (!TryGetSkillViewReference(child, out SkillView childView) || !childView.IsPreviewOnly)
                    continue;

                if (!_stagedLockedReveals.Add(child))
                    continue;

                childView.SetRevealPending(true);
                PrepareSkillMotion(childView, _childrenAppearMotion, _childrenAppearRotationMotion);

                if (!TryGetArrowReference(child, out ParentArrow arrowView))
                    continue;

                var lockedColor = childView.LockedConnectionColor;
                var hiddenUnlockColor = lockedColor;
                hiddenUnlockColor.a = 0f;

                arrowView.BeginUnlockFill(hiddenUnlockColor, lockedColor);
                SetArrowAlpha(arrowView, 0f);
            }
        }

        private void FinalizeUnlockedChild(Tree<Skill>.NodeHandle child, bool snapToEndState)
        {
            // Removing first makes the finally blocks' Contains checks treat the node as done, so
            // it is never finalized twice.
            _stagedUnlockedChildren.Remove(child);

            if (TryGetSkillViewReference(child, out SkillView childView))
            {
                childView.SetUnlockAnimationLocked(false);
                // The normal path passes false to keep the starting pose for the motion about to
                // play; true resets the motion target to its end presentation.
                if (snapToEndState)
                    childView.ResetMotionTargetPresentation();
            }

            if (!TryGetArrowReference(child, out ParentArrow arrowView))
                return;

            // The arrow gets the view's current connection colors and then full alpha.
            if (TryGetSkillViewReference(child, out childView))
                arrowView.ApplyConnectionColors(childView.LockedConnectionColor, childView.ConnectionColor);

            SetArrowAlpha(arrowView, 1f);
        }

        private void FinalizeLockedReveal(Tree<Skill>.NodeHandle child, bool snapToEndState)
        {
            _stagedLockedReveals.Remove(child);

            if (TryGetSkillViewReference(child, out SkillView childView))
            {
                childView.SetRevealPending(false);
                if (snapToEndState)
                    childView.ResetMotionTargetPresentation();
            }

            if (!TryGetArrowReference(child, out ParentArrow arrowView))
                return;

            if (TryGetSkillViewReference(child, out childView))
            {
                arrowView.ApplyConnectionColors(childView.LockedConnectionColor, childView.ConnectionColor);
                SetArrowAlpha(arrowView, childView.IsPreviewOnly ? _previewArrowAlpha : 1f);
            }
            else
            {
                // Without a view, the arrow falls back to the preview alpha.
                SetArrowAlpha(arrowView, _previewArrowAlpha);
            }
        }

        /// <summary>
        /// Used when a child's sequence ends before launching reveals, so its grandchildren do not
        /// stay pending.
        /// </summary>
        private void FinalizeLockedRevealChildren(Tree<Skill>.NodeHandle parent, bool snapToEndState)
        {
            var orderedChildren = GetChildrenClockwise(parent);
            foreach (var child in orderedChildren)
            {
                if (_stagedLockedReveals.Contains(child))
                    FinalizeLockedReveal(child, snapToEndState);
            }
        }

        private void ClearStagedState()
        {
            if (_stagedLockedReveals.Count > 0)
            {
                // Iterates over copies because each finalize removes its node from the set being
                // flushed.
                var stagedReveals = new List<Tree<Skill>.NodeHandle>(_stagedLockedReveals);
                foreach (var child in stagedReveals)
                    FinalizeLockedReveal(child, snapToEndState: true);
            }

            // Reveals are flushed before unlocks.
            if (_stagedUnlockedChildren.Count > 0)
            {
                var stagedUnlocks = new List<Tree<Skill>.NodeHandle>(_stagedUnlockedChildren);
                foreach (var child in stagedUnlocks)
                    FinalizeUnlockedChild(child, snapToEndState: true);
            }
        }

        private void ResetAnimationSession()
        {
            CancelAnimationSession();
            // Linked to destroyCancellationToken, so destroying the object also cancels the
            // session.
            _animationSessionCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        }

        private void CancelAnimationSession()
        {
            if (_animationSessionCts == null)
                return;

            _animationSessionCts.Cancel();
            _animationSessionCts.Dispose();
            _animationSessionCts = null;
        }

        /// <summary>
        /// Captures _parent's scale only once; if _parent was unset in Awake, a later reset tries
        /// again.
        /// </summary>
        private void CacheParentScale()
        {
            if (_hasCachedParentScale || !_parent)
                return;

            _parentBaseScale = _parent.localScale;
            _hasCachedParentScale = true;
        }

        private void ResetParentPresentation()
        {
            CacheParentScale();

            if (_parent)
                _parent.localScale = _parentBaseScale;
        }

        /// <summary>
        /// The Live variants also require an active hierarchy and are used before playing
        /// animations. The Reference variants accept inactive views, so staging and finalizing
        /// still reach hidden objects.
        /// </summary>
        private bool TryGetLiveSkillView(Tree<Skill>.NodeHandle node, out SkillView skillView)
        {
            return TryGetSkillViewReference(node, out skillView) && skillView.gameObject.activeInHierarchy;
        }

        private bool TryGetSkillViewReference(Tree<Skill>.NodeHandle node, out SkillView skillView)
        {
            return _skillTree.SkillViews.TryGetElement((int)node, out skillView) && skillView;
        }

        private bool TryGetLiveArrow(Tree<Skill>.NodeHandle node, out ParentArrow arrowView)
        {
            return TryGetArrowReference(node, out arrowView) && arrowView.gameObject.activeInHierarchy;
        }

        private bool TryGetArrowReference(Tree<Skill>.NodeHandle node, out ParentArrow arrowView)
        {
            return _skillTree.ArrowViews.TryGetElement((int)node, out arrowView) && arrowView;
        }

        /// <summary>
        /// Sorts by GetClockwiseAngle in descending order: angles 10, 350 and 90 come out as 350,
        /// 90, 10.
        /// </summary>
        private static List<Tree<Skill>.NodeHandle> GetChildrenClockwise(Tree<Skill>.NodeHandle parent)
        {
            var orderedChildren = new List<Tree<Skill>.NodeHandle>();
            foreach (var child in parent.Children())
                orderedChildren.Add(child);

            orderedChildren.Sort((lhs, rhs) => GetClockwiseAngle(parent, rhs).CompareTo(GetClockwiseAngle(parent, lhs)));
            return orderedChildren;
        }

        private static float GetClockwiseAngle(Tree<Skill>.NodeHandle parent, Tree<Skill>.NodeHandle child)
        {
            var angle = (child.Value.position - parent.Value.position).DegFromDirection();
            // Adds 360 to negative angles, so -10 becomes 350 and compares as such in the sort.
            return angle < 0f ? angle + 360f : angle;
        }

        /// <summary>
        /// Changes only the alpha channel and keeps the arrow's RGB.
        /// </summary>
        private static void SetArrowAlpha(Graphic arrowView, float alpha)
        {
            var color = arrowView.color;
            color.a = alpha;
            arrowView.color = color;
        }

        private static void PrepareSkillMotion(
            SkillView view,
            SerializableMotionSettings<Vector2, NoOptions> scaleSettings,
            SerializableMotionSettings<float, NoOptions> rotationSettings)
        {
            if (!view)
                return;

            // A zero-duration setting plays no motion, so its EndValue is used as the starting
            // pose instead.
            var startScale = scaleSettings.Duration > 0f ? scaleSettings.StartValue : scaleSettings.EndValue;
            var startRotation = rotationSettings.Duration > 0f ? rotationSettings.StartValue : rotationSettings.EndValue;
            view.PrepareMotionTarget(startScale, startRotation);
        }

        private static void PrepareTransform(
            Transform target,
            SerializableMotionSettings<Vector2, NoOptions> scaleSettings,
            SerializableMotionSettings<float, NoOptions> rotationSettings)
        {
            if (!target)
                return;

            // Only X/Y scale and Z rotation are written, matching the axes the motions bind to; Z
            // scale and X/Y rotation keep their values.
            var startScale = scaleSettings.Duration > 0f ? scaleSettings.StartValue : scaleSettings.EndValue;
            var scale = target.localScale;
            scale.x = startScale.x;
            scale.y = startScale.y;
            target.localScale = scale;

            var startRotation = rotationSettings.Duration > 0f ? rotationSettings.StartValue : rotationSettings.EndValue;
            var euler = target.localEulerAngles;
            euler.z = startRotation;
            target.localEulerAngles = euler;
        }
    }
}
