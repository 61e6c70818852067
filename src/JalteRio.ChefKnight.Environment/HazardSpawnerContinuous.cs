/*
 * Picks hazard spawn poses from authored spawn points in a shuffled order and runs them as a
 * pattern that is cancelled when the level ends. Each pick is checked against the point picked
 * just before it: a repeat of that same point can be rejected, and so can a point in the same
 * Up/Down side row. The side row is read from the transform's name, using a configured prefix and
 * suffix matched case-insensitively. The last accepted point is kept in _lastSelectedSpawnPoint
 * between calls to GenerateSpawnPointPoses and is cleared each time SpawnHazards starts a new
 * pattern. When too few points pass the strict checks, later passes relax them one at a time.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using MoreMountains.Tools;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;

namespace JalteRio.ChefKnight.Environment
{
    public class HazardSpawnerContinuous : HazardSpawner
    {
        [Header("Spawn Point Sequencing")]
        [SerializeField, Tooltip("Prevents the same authored spawn point from being selected twice in a row across consecutive hazard spawns.")]
        private bool _preventSameSpawnPointTwiceInRow = true;

        [SerializeField, Tooltip("For sewer side spawn points named like LeftUp/RightUp/LeftDown/RightDown, prevents consecutive spawns from using the same Up/Down row. Middle spawn points are unaffected.")]
        private bool _preventRepeatingSewerSideRows = true;

        [Header("Sewer Side Naming")]
        [SerializeField, Tooltip("Spawn points whose names begin with any of these prefixes are treated as left-right sewer side points for the row restriction.")]
        private string[] _sewerSidePrefixes = { "Left", "Right" };

        [SerializeField, Tooltip("Name suffix used to identify the upper sewer side row.")]
        private string _upperRowSuffix = "Up";

        [SerializeField, Tooltip("Name suffix used to identify the lower sewer side row.")]
        private string _lowerRowSuffix = "Down";
        
        [Header("Telegraph")]
        [SerializeField] private Vector2 _telegraphOffset;

        enum SewerSideRow
        {
            None,
            Up,
            Down
        }

        private Transform _lastSelectedSpawnPoint;
        
        protected override void SpawnHazards(in HazardConfig config)
        {
            // Clearing the memory makes the first pick of a new pattern unrestricted, because
            // CanSelectSpawnPoint accepts any candidate when previous is null.
            _lastSelectedSpawnPoint = null;
            StartHazardPattern(in config, CreatePrimarySpawnSource(_telegraphOffset), MMSingleton<RunManager>.Instance.LevelOverCancellationToken);
        }
        
        protected override List<Transform2D> GenerateSpawnPointPoses(in HazardConfig config, in HazardSpawnSource spawnSource)
        {
            var selectedSpawns = new List<Transform2D>();
            var targetCount = config.spawnCount.Random();
            // C# does not let a local function use an in parameter, so TrySelectSpawns reads this
            // copy. For the same reason, the avoidance values below are computed out here instead
            // of being read from config inside it.
            var spawnSourceCopy = spawnSource;
            var spawnPoints = spawnSourceCopy.spawnPoints;
            if (targetCount <= 0 || spawnPoints == null || spawnPoints.Length == 0)
            {
                return selectedSpawns;
            }

            var sqrAvoidance = config.spawnAvoidanceRadius * config.spawnAvoidanceRadius;
            var wallAvoidanceRadius = GetWallAvoidanceRadius(in config);
            // The permutation lives on the stack, so each call avoids a heap allocation, and
            // shuffling indices leaves the serialized spawnPoints order untouched.
            Span<int> indices = stackalloc int[spawnPoints.Length];
            for (var i = 0; i < indices.Length; i++)
            {
                indices[i] = i;
            }
            Shuffle(indices);
            
            // previousPoint is passed by ref, so passes chain. Each accepted point becomes the
            // "previous" for the next candidate, both within a pass and into the next pass.
            Transform previousPoint = _lastSelectedSpawnPoint;
            // The strict pass forbids both a repeated point and a shared row. For example, with
            // LeftUp, RightUp and LeftDown and a previous pick of LeftUp, only LeftDown can pass.
            TrySelectSpawns(allowSameSpawnPoint: false, allowSameSewerSideRow: false, ref previousPoint, indices);
            // The same-row pass runs only when the row rule is enabled; otherwise it would repeat
            // the first pass exactly. It still refuses the same point.
            if (selectedSpawns.Count < targetCount && _preventRepeatingSewerSideRows)
            {
                TrySelectSpawns(allowSameSpawnPoint: false, allowSameSewerSideRow: true, ref previousPoint, indices);
            }
            // Repeating the same point is allowed only when nothing at all was found, so a partial
            // result is kept instead of falling back to a repeat.
            if (selectedSpawns.Count == 0 && _preventSameSpawnPointTwiceInRow)
            {
                TrySelectSpawns(allowSameSpawnPoint: true, allowSameSewerSideRow: true, ref previousPoint, indices);
            }

            // If nothing was selected, the previous memory is kept rather than being overwritten.
            if (selectedSpawns.Count > 0)
            {
                _lastSelectedSpawnPoint = previousPoint;
            }
            
            return selectedSpawns;

            void TrySelectSpawns(bool allowSameSpawnPoint, bool allowSameSewerSideRow, ref Transform previousPoint, Span<int> indices)
            {
                // Each pass walks the whole shuffled list and stops early once targetCount poses
                // are held. Points accepted in an earlier pass are skipped here by
                // AlreadySelected.
                for (var i = 0; i < indices.Length && selectedSpawns.Count < targetCount; i++)
                {
                    var spawnPoint = spawnPoints[indices[i]];
                    // The Unity bool check skips both null and destroyed transforms.
                    if (!spawnPoint ||
                        AlreadySelected(selectedSpawns, spawnPoint.position) ||
                        !CanSelectSpawnPoint(spawnPoint, previousPoint, allowSameSpawnPoint, allowSameSewerSideRow))
                    {
                        continue;
                    }

                    Transform2D spawnPose = spawnPoint;
                    if (!CanUsePose(selectedSpawns, spawnPose, sqrAvoidance, wallAvoidanceRadius, spawnSourceCopy.hazardPrefab, in spawnSourceCopy))
                    {
                        continue;
                    }

                    selectedSpawns.Add(spawnPose);
                    previousPoint = spawnPoint;
                }
            }
        }

        /// <summary>
        /// If either transform is missing, the candidate is accepted, which makes the first pick of
        /// a pattern free.
        /// </summary>
        private bool CanSelectSpawnPoint(Transform candidate, Transform previous, bool allowSameSpawnPoint, bool allowSameSewerSideRow)
        {
            if (!candidate || !previous)
            {
                return true;
            }

            if (_preventSameSpawnPointTwiceInRow && !allowSameSpawnPoint && candidate == previous)
            {
                return false;
            }

            // With the row rule disabled, or relaxed for this pass, only the same-point check
            // above can reject a candidate.
            return !_preventRepeatingSewerSideRows || allowSameSewerSideRow || !SharesRestrictedSewerSideRow(candidate.name, previous.name);
        }

        /// <summary>
        /// A conflict needs both names to map to a row. Names that don't map, such as middle
        /// points, never conflict; for example, RightDown after LeftDown conflicts (Down == Down).
        /// </summary>
        private bool SharesRestrictedSewerSideRow(string candidateName, string previousName)
        {
            if (!TryGetSewerSideRow(previousName, out var previousRow))
            {
                return false;
            }

            if (!TryGetSewerSideRow(candidateName, out var candidateRow))
            {
                return false;
            }

            return previousRow == candidateRow;
        }

        /// <summary>
        /// The Up suffix is tested before the Down suffix, and a blank suffix disables that row.
        /// For example, "leftdown" maps to Down, while "MiddleUp" has no side prefix and maps to
        /// nothing.
        /// </summary>
        private bool TryGetSewerSideRow(string spawnPointName, out SewerSideRow row)
        {
            row = SewerSideRow.None;
            if (string.IsNullOrWhiteSpace(spawnPointName) || !HasConfiguredSidePrefix(spawnPointName))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_upperRowSuffix) && spawnPointName.EndsWith(_upperRowSuffix, StringComparison.OrdinalIgnoreCase))
            {
                row = SewerSideRow.Up;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(_lowerRowSuffix) && spawnPointName.EndsWith(_lowerRowSuffix, StringComparison.OrdinalIgnoreCase))
            {
                row = SewerSideRow.Down;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null or empty prefix list means no point counts as a side point, which turns the row
        /// rule off. Blank entries are skipped.
        /// </summary>
        private bool HasConfiguredSidePrefix(string spawnPointName)
        {
            if (_sewerSidePrefixes == null || _sewerSidePrefixes.Length == 0)
            {
                return false;
            }

            for (var i = 0; i < _sewerSidePrefixes.Length; i++)
            {
                var prefix = _sewerSidePrefixes[i];
                if (!string.IsNullOrWhiteSpace(prefix) && spawnPointName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only x and y are compared. A squared distance of 0.0001 or less, meaning within 0.01
        /// units, counts as the same spot.
        /// </summary>
        private static bool AlreadySelected(List<Transform2D> selectedSpawns, Vector3 spawnPosition)
        {
            var position = (Vector2)spawnPosition;
            for (var i = 0; i < selectedSpawns.Count; i++)
            {
                if (((Vector2)selectedSpawns[i].position - position).sqrMagnitude <= 0.0001f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This is a Fisher–Yates shuffle. Range(0, i + 1) has an exclusive max, so index i can
        /// swap with itself. With 3 entries, it swaps index 2 with one of 0–2, then index 1 with
        /// one of 0–1.
        /// </summary>
        private static void Shuffle(Span<int> indices)
        {
            for (var i = indices.Length - 1; i > 0; i--)
            {
                var swapIndex = UnityEngine.Random.Range(0, i + 1);
                (indices[i], indices[swapIndex]) = (indices[swapIndex], indices[i]);
            }
        }
    }
}
