/*
 * Adds an item visual to a tower at once, then flies it to its slot and resolves when the flight
 * ends. The item is inserted first so its final local position is known. During flight its
 * component is disabled, so the tower's spacing and spring components skip it, and it is
 * re-enabled on arrival. A squash-and-stretch of the tower's table follows, which the public
 * methods do not wait for. If the wait is cancelled, the item is taken out of the tower, released,
 * and the cancellation is rethrown.
 */
using System;
using System.Threading;
using LitMotion;
using LitMotion.Extensions;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public static class ItemTowerAddAnimation
    {
        public static async UniTask AddAnimatedUntilArrival(
            this ItemTower tower,
            Item itemVisuals,
            ItemFlyingAnimation.AnimationParameters animation,
            CancellationToken cancellationToken = default
        )
        {
            // The world position must be read before Add reparents and repositions the item.
            Vector2 startPosition = itemVisuals.transform.position;
            tower.Add(itemVisuals);

            try
            {
                await tower.AddAnimatedInternal(itemVisuals, startPosition, animation, false, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                tower.Remove(itemVisuals);
                itemVisuals.Release();
                throw;
            }
        }

        public static async UniTask AddAnimatedUntilArrival(
            this ItemTower tower,
            ItemUnion item,
            Vector2 startPosition,
            ItemFlyingAnimation.AnimationParameters animation,
            CancellationToken cancellationToken = default
        )
        {
            // Takes a pooled visual showing the item's icon through the ItemUnion Add extension.
            // Here the caller supplies the start position in world space.
            Item itemVisuals = tower.Add(item);

            try
            {
                await tower.AddAnimatedInternal(itemVisuals, startPosition, animation, false, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                tower.Remove(itemVisuals);
                itemVisuals.Release();
                throw;
            }
        }

        private static async UniTask AddAnimatedInternal(
            this ItemTower tower,
            Item itemVisuals,
            Vector2 startPosition,
            ItemFlyingAnimation.AnimationParameters animation,
            bool awaitLandingCosmetic,
            CancellationToken cancellationToken = default
        )
        {
            itemVisuals.enabled = false;
            // Converts the world start point into the parent's local space, which Animate's local
            // position tracks expect.
            startPosition = itemVisuals.transform.parent.InverseTransformPoint(startPosition);

            // The OperationCanceledException raised on cancellation is caught by the public
            // callers. In that case enabled is not set back here.
            await animation.Animate(itemVisuals, startPosition).ToUniTask(cancellationToken);
            itemVisuals.enabled = true;

            if (awaitLandingCosmetic)
            {
                await tower.PlayLandingCosmetic(animation, cancellationToken);
            }
            else
            {
                // Both public methods pass false, so they resolve on arrival without waiting for
                // the table to settle.
                tower.PlayLandingCosmetic(animation, cancellationToken).Forget();
            }
        }

        private static async UniTask PlayLandingCosmetic(
            this ItemTower tower,
            ItemFlyingAnimation.AnimationParameters animation,
            CancellationToken cancellationToken
        )
        {
            // A tower without a table skips the cosmetic.
            Transform trans = tower.Table;
            if (!trans)
            {
                return;
            }

            // Stops any earlier table motion so overlapping landings restart from the current
            // scale instead of fighting over it.
            tower.tableMotion.TryCancel();

            // Scales the table from its current XY scale to strechToScale and then back to one.
            // The second step binds only when it starts, so it does not overwrite the first step's
            // scale at time zero.
            tower.tableMotion = LSequence.Create()
                .Append(
                    LMotion.Create((Vector2)trans.localScale, animation.strechToScale, animation.durationExpand)
                        .WithEase(animation.easeExpand)
                        .BindToLocalScaleXY(trans)
                )
                .Append(
                    LMotion.Create(animation.strechToScale, Vector2.one, animation.durationContract)
                        .WithEase(animation.easeContract)
                        .WithImmediateBind(false)
                        .BindToLocalScaleXY(trans)
                )
                .Run();

            await tower.tableMotion.ToUniTask(cancellationToken);
        }
    }
}
