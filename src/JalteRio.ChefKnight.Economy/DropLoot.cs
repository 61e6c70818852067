/*
 * Spawns pooled resource pickups that fly out from a point. A drop profile resolves to a total
 * amount by rolling its chance and summing random amounts. That total is split across some number
 * of visual pickups, capped for real ingredient drops by how many ingredient pickups are already
 * active. Each pickup is launched along a direction, optionally fanned over an arc, by a LitMotion
 * sequence. The public entry points look up the PickupsManager singleton and its pool, log a
 * warning and skip when none exists, and run each pickup as a fire-and-forget task bound to the
 * manager's destroy token.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using JalteRio.ChefKnight.Pool;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using LitMotion;
using LitMotion.Extensions;
using Math = System.Math;

namespace JalteRio.ChefKnight.Economy
{
    public static class DropProfileExtensions
    {
        public static int GetRandomSpawnAmount(this in DropLoot.DropProfile dropProfile)
        {
            return dropProfile.amount.Random();
        }

        public static bool RollDrop(this in DropLoot.DropProfile dropProfile)
        {
            return RandomExtensions.TryRoll(dropProfile.spawnChance);
        }
    }

    [CreateAssetMenu]
    public class DropLootAnimation : ScriptableObject
    {
        [SerializeField]
        private LaunchSettings _launch = new()
        {
            delay = 0.125f,
            distance = new MinMax(5, 10),
            directionRandomRange = 25,
            duration = new MinMax(0.1f, 0.5f),
            ease = Ease.InSine
        };

        public LaunchSettings Launch => _launch;

        [Serializable]
        public struct LaunchSettings
        {
            public float delay;

            [Tooltip("Max angle to launch the pickups at.")] [Range(0, 180)]
            public float directionRandomRange;

            [Tooltip("Distance to launch the pickups to.")]
            public MinMax distance;

            [Tooltip("Time to wait before pickups automatically pull to player.")]
            public MinMax duration;

            [Tooltip("Ease type to use.")] public Ease2 ease;
        }
    }

    public static class DropLootAnimationExtensions
    {
        /// <summary>
        /// The angle is the launch direction plus a random offset within ±directionRandomRange
        /// degrees, and the landing point lies a random distance along that angle. X and Y are
        /// tweened as two motions inserted at time 0 with the same delay and duration but each with
        /// its own ease, so the flight path can curve. AddTo ties the sequence to the bound
        /// transform.
        /// </summary>
        public static MotionHandle Run(this in DropLootAnimation.LaunchSettings settings, Transform bindTo,
            Vector2 spawnPosition, float launchDirection = 90,
            Func<Vector2, Vector2> constrainLandingPosition = null)
        {
            var angle = launchDirection + UnityEngine.Random.Range(-settings.directionRandomRange, settings.directionRandomRange);
            var distance = settings.distance.Random();
            var spawnOffset = angle.DirectionFromDeg() * distance;
            var spawnTargetPosition = spawnPosition + spawnOffset;
            // The landing point is constrained before the tweens are built, so a pickup flies
            // straight to the clamped spot.
            if (constrainLandingPosition != null)
                spawnTargetPosition = constrainLandingPosition(spawnTargetPosition);
            var duration = settings.duration.Random();

            var sequence = LSequence.Create();
            sequence.Insert(0,
                LMotion.Create(spawnPosition.x, spawnTargetPosition.x, duration)
                    .WithDelay(settings.delay)
                    .WithEase(settings.ease.x)
                    .BindToPositionX(bindTo));
            sequence.Insert(0,
                LMotion.Create(spawnPosition.y, spawnTargetPosition.y, duration)
                    .WithDelay(settings.delay)
                    .WithEase(settings.ease.y)
                    .BindToPositionY(bindTo));

            return sequence.Run().AddTo(bindTo);
        }
    }

    public static partial class DropLoot
    {
        /// <summary>
        /// spawnCount is the total resource amount, not the number of pickups. Returns false when
        /// there is no manager, the token is cancelled, the resource is missing, or the rolls sum
        /// to zero.
        /// </summary>
        public static bool TrySpawnDropProfile(in DropProfile drop, DropLootAnimation animation,
            Vector2 spawnPosition, out ulong spawnCount, float launchDirection = 90, bool isFake = false)
        {
            var generalPool = PickupsManager.Instance;
            spawnCount = 0;

            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return false;
            }

            var cancellationToken = generalPool.destroyCancellationToken;
            if (!TryResolveDropCount(cancellationToken, in drop, out spawnCount))
                return false;

            SpawnResolvedDrop(generalPool.GetResourceDropPool(), animation, cancellationToken,
                drop.resource, spawnCount, spawnPosition, launchDirection, isFake);

            return true;
        }

        public static void Drop(in DropProfile drop, DropLootAnimation animation,
            Vector2 spawnPosition, float launchDirection = 90, bool isFake = false)
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return;
            }

            TrySpawnDropProfile(generalPool.GetResourceDropPool(), animation, generalPool.destroyCancellationToken,
                in drop, spawnPosition, launchDirection, isFake);
        }

        /// <summary>
        /// This overload has no isFake parameter, so it always spawns real pickups.
        /// </summary>
        public static void Drop<TEnumerable>(TEnumerable drops, DropLootAnimation animation,
            Vector2 spawnPosition, float launchDirection = 90) where TEnumerable : IEnumerable<DropProfile>
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return;
            }

            var cancellationToken = generalPool.destroyCancellationToken;
            foreach (var drop in drops)
                TrySpawnDropProfile(generalPool.GetResourceDropPool(), animation, cancellationToken,
                    in drop, spawnPosition, launchDirection);
        }

        public static void Drop(ReadOnlySpan<DropProfile> drops, DropLootAnimation animation,
            Vector2 spawnPosition, float launchDirection = 90, bool isFake = false)
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return;
            }

            var cancellationToken = generalPool.destroyCancellationToken;
            foreach (var drop in drops)
                TrySpawnDropProfile(generalPool.GetResourceDropPool(), animation, cancellationToken,
                    in drop, spawnPosition, launchDirection, isFake);
        }

        /// <summary>
        /// The pool and token are fetched once for the whole span, and landing points are clamped
        /// to the level border when one exists.
        /// </summary>
        public static void DropEnemyIngredientDrops(ReadOnlySpan<DropProfile> drops, DropLootAnimation animation,
            Vector2 spawnPosition, float launchDirection = 90)
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return;
            }

            var pool = generalPool.GetResourceDropPool();
            var cancellationToken = generalPool.destroyCancellationToken;
            foreach (var drop in drops)
            {
                if (!TryResolveDropCount(cancellationToken, in drop, out var spawnCount))
                    continue;

                SpawnResolvedResource(pool, animation, cancellationToken,
                    drop.resource, spawnCount, spawnPosition, launchDirection, visualSpawnCount: 0,
                    launchArc: 0f, isFake: false, constrainIngredientDropsToLevelBorder: true);
            }
        }

        public static bool TrySpawnDropProfile(MultiPool<ResourceDrop>.Handle pool, DropLootAnimation animation,
            CancellationToken cancellationToken, in DropProfile drop, Vector2 spawnPosition,
            float launchDirection = 90, bool isFake = false)
        {
            if (!TryResolveDropCount(cancellationToken, in drop, out var spawnCount))
                return false;

            SpawnResolvedDrop(pool, animation, cancellationToken, drop.resource, spawnCount, spawnPosition,
                launchDirection, isFake);
            return true;
        }

        /// <summary>
        /// The amount is given directly instead of rolled. A visualSpawnCount of 0 or less means
        /// one pickup per unit, subject to the ingredient cap.
        /// </summary>
        public static bool TrySpawnResolvedResource(Resource resource, ulong totalAmount,
            DropLootAnimation animation, Vector2 spawnPosition, int visualSpawnCount,
            float launchDirection = 90, float launchArc = 0f, bool isFake = false,
            float visualScaleMultiplier = 1f)
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
            {
                Debug.LogWarning("DropLoot skipped because no PickupsManager instance is available.");
                return false;
            }

            if (!resource || totalAmount == 0)
                return false;

            SpawnResolvedResource(generalPool.GetResourceDropPool(), animation, generalPool.destroyCancellationToken,
                resource, totalAmount, spawnPosition, launchDirection, visualSpawnCount, launchArc, isFake, false,
                visualScaleMultiplier);
            return true;
        }

        private static void SpawnResolvedDrop(MultiPool<ResourceDrop>.Handle pool, DropLootAnimation animation,
            CancellationToken cancellationToken, Resource resource, ulong spawnCount,
            Vector2 spawnPosition, float launchDirection = 90, bool isFake = false)
        {
            SpawnResolvedResource(pool, animation, cancellationToken, resource, spawnCount, spawnPosition,
                launchDirection, visualSpawnCount: 0, launchArc: 0f, isFake, false);
        }

        /// <summary>
        /// Splits the total evenly and gives the remainder, one unit each, to the first pickups.
        /// Example: 10 over 3 pickups gives 4, 3, 3. On a partial arc each pickup aims at the
        /// middle of its slice: arc 90, direction 90 and 3 pickups give a step of 30, a start of
        /// 45, and directions 60, 90 and 120. A full 360° arc starts at a random angle with no
        /// half-step offset, so the first and last pickups do not overlap.
        /// </summary>
        private static void SpawnResolvedResource(MultiPool<ResourceDrop>.Handle pool, DropLootAnimation animation,
            CancellationToken cancellationToken, Resource resource, ulong totalAmount,
            Vector2 spawnPosition, float launchDirection, int visualSpawnCount, float launchArc, bool isFake,
            bool constrainIngredientDropsToLevelBorder = false, float visualScaleMultiplier = 1f)
        {
            var visualCount = GetVisualPickupCount(resource, totalAmount, visualSpawnCount, isFake);
            if (visualCount <= 0)
                return;

            // The remainder is smaller than visualCount, which fits in an int, so the int cast in
            // the loop cannot overflow.
            var amountPerPickup = totalAmount / (ulong)visualCount;
            var remainder = totalAmount % (ulong)visualCount;
            var clampedArc = Mathf.Clamp(launchArc, 0f, 360f);
            var angleStep = visualCount > 1 && clampedArc > 0f ? clampedArc / visualCount : 0f;
            var arcStartAngle = clampedArc >= 360f
                ? UnityEngine.Random.Range(0f, 360f)
                : launchDirection - (clampedArc * 0.5f);

            for (var i = 0; i < visualCount; i++)
            {
                var amount = amountPerPickup + (i < (int)remainder ? 1UL : 0UL);
                var pickupLaunchDirection = launchDirection;
                if (visualCount > 1 && clampedArc > 0f)
                {
                    pickupLaunchDirection = clampedArc >= 360f
                        ? arcStartAngle + (angleStep * i)
                        : arcStartAngle + (angleStep * (i + 0.5f));
                }

                SpawnPickupSingle(pool, animation, resource,
                    amount, cancellationToken, spawnPosition,
                    pickupLaunchDirection, isFake, constrainIngredientDropsToLevelBorder, visualScaleMultiplier)
                    .Forget();
            }
        }

        /// <summary>
        /// By default there is one pickup per unit, with the count kept below int.MaxValue. Fake
        /// drops and non-ingredients skip the density cap. Example: a total of 50 with nothing
        /// requested asks for 50; with 30 ingredient pickups already active the cap is 10, so 10
        /// pickups carry 5 each.
        /// </summary>
        private static int GetVisualPickupCount(Resource resource, ulong totalAmount,
            int requestedVisualSpawnCount, bool isFake)
        {
            if (totalAmount == 0)
                return 0;

            var maxCountByAmount = (int)Math.Min(int.MaxValue, totalAmount);
            var requestedCount = requestedVisualSpawnCount <= 0
                ? maxCountByAmount
                : Mathf.Clamp(requestedVisualSpawnCount, 1, maxCountByAmount);

            if (isFake || !resource || resource.Type != ResourceType.Ingredient)
                return requestedCount;

            var densityCap = GetIngredientVisualPickupDensityCap();
            return Mathf.Clamp(requestedCount, 1, densityCap);
        }

        /// <summary>
        /// The more ingredient pickups are active, the fewer new ones a single drop may add. Above
        /// 99 active, each drop becomes a single pickup.
        /// </summary>
        private static int GetIngredientVisualPickupDensityCap()
        {
            var activePickups = CountActiveIngredientPickups();
            return activePickups switch
            {
                <= 10 => int.MaxValue,
                <= 24 => 20,
                <= 49 => 10,
                <= 74 => 5,
                <= 99 => 3,
                _ => 1
            };
        }

        /// <summary>
        /// Counts only active, ungrabbed ResourceDrops whose resource is an ingredient, scanning
        /// every pickup the manager holds on each call.
        /// </summary>
        private static int CountActiveIngredientPickups()
        {
            var generalPool = PickupsManager.Instance;
            if (!generalPool)
                return 0;

            var count = 0;
            foreach (var pickup in generalPool.Values)
            {
                if (pickup is not ResourceDrop resourceDrop)
                    continue;

                if (!resourceDrop.gameObject.activeSelf || resourceDrop.Grabbed || !resourceDrop.Resource)
                    continue;

                if (resourceDrop.Resource.Type == ResourceType.Ingredient)
                    count++;
            }

            return count;
        }

        // Rolls the profile's chance (a chance above 1 gives guaranteed rolls) and sums a random amount for each roll.
        public static bool TryResolveDropCount(CancellationToken cancellationToken, in DropProfile drop, out ulong spawnCount)
        {
            spawnCount = 0;
            if (cancellationToken.IsCancellationRequested || !drop.resource)
                return false;

            // Example: a chance of 2.3 gives 2 guaranteed rolls and a 30% chance of a third.
            // Negative random amounts count as zero.
            for (var rolls = RollChance(drop.spawnChance); rolls > 0; rolls--)
                spawnCount += (ulong)Mathf.Max(0, drop.GetRandomSpawnAmount());

            return spawnCount > 0;
        }

        // A fake pickup is only shown: it cannot be collected and goes back to the pool once it has landed.
        private static async UniTaskVoid SpawnPickupSingle(MultiPool<ResourceDrop>.Handle pool, DropLootAnimation animation,
            Resource resource, ulong amount, CancellationToken cancellationToken, Vector2 spawnPosition,
            float launchDirection, bool isFake, bool constrainToLevelBorder, float visualScaleMultiplier)
        {
            // Checked before taking from the pool, so a zero share or a cancelled token takes
            // nothing from it.
            if (amount == 0 || cancellationToken.IsCancellationRequested)
                return;

            // The resource, amount and scale are set before the launch starts.
            var pickup = (ResourceDrop)pool.GetSafe();
            pickup.transform.position = spawnPosition;
            pickup.Resource = resource;
            pickup.Amount = amount;
            pickup.VisualScaleMultiplier = visualScaleMultiplier;
            if (isFake && pickup.Collider)
                pickup.Collider.enabled = false;

            // Clamping is used only when requested and a LevelBorder instance exists.
            Func<Vector2, Vector2> constrain = constrainToLevelBorder && LevelBorder.Instance ? ConstrainToLevelBorder : null;
            // SuppressCancellationThrow turns cancellation into a true result instead of an
            // exception.
            var canceled = await animation.Launch.Run(pickup.transform, spawnPosition, launchDirection, constrain)
                .ToUniTask(cancellationToken).SuppressCancellationThrow();

            // Returns a fake pickup to the pool only after it lands uncancelled and only while it
            // is still active.
            if (isFake && !canceled && pickup && pickup.IsActive)
                pickup.ReleaseSafe(false);
        }

        private static Vector2 ConstrainToLevelBorder(Vector2 position)
        {
            var border = LevelBorder.Instance.Border;
            return new Vector2(Mathf.Clamp(position.x, border.xMin, border.xMax),
                Mathf.Clamp(position.y, border.yMin, border.yMax));
        }

        /// <summary>
        /// Example: 1.4 gives 1 for certain plus a 40% chance of a second. Negative chances count
        /// as 0.
        /// </summary>
        private static int RollChance(float normalizedChance)
        {
            normalizedChance = Mathf.Max(0f, normalizedChance);
            var guaranteed = Mathf.FloorToInt(normalizedChance);
            var fractional = normalizedChance - guaranteed;

            var spawnCount = guaranteed;
            if (UnityEngine.Random.value < fractional)
                spawnCount++;

            return spawnCount;
        }

        [Serializable]
        public struct DropProfile
        {
            public Resource resource;
            public MinMaxInt amount;

            /// <summary>
            /// The inspector limits this to 0–1, but RollChance also accepts values above 1 and
            /// turns the whole part into guaranteed rolls.
            /// </summary>
            [Range(0, 1)] public float spawnChance;
        }
    }
}
