/*
 * Draws a line from a parent skill node to a child skill node and tracks whether an unlock fill
 * animation is in progress. Assigning View reads both nodes' local positions and builds either a
 * two-point straight line or a sampled arc, then marks the mesh for rebuilding. The three color
 * methods pass a fill amount of 1 or 0 to SetFillColors. Only BeginUnlockFill sets
 * VisualStateOverridden; the other two clear it.
 */
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using Unity.Mathematics;
using UnityEngine;
using Math = JalteRio.Utils.Math;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    public class ParentArrow : LineGraphic, IViewAble<ParentArrowViewData>
    {
        private ParentArrowViewData _handle;
        private bool _visualStateOverridden;

        public ParentArrowViewData View
        {
            get => _handle;
            set
            {
                _handle = value;
                var start = (Vector2)_handle.parent.localPosition;
                var end = (Vector2)_handle.child.localPosition;
                // Straight connections need only the two endpoints. Any other shape is sampled
                // into an arc by BuildCircularPoints.
                points = _handle.connectionShape == SkillConnectionShape.Straight
                    ? new[] { start, end }
                    : BuildCircularPoints(start, end, resolution);
                // Without this the graphic keeps drawing its old mesh until something else dirties
                // it.
                SetVerticesDirty();
            }
        }

        public bool VisualStateOverridden => _visualStateOverridden;
        /// <summary>
        /// Degrees of arc per sampled segment in curved connections. Smaller values give more
        /// points.
        /// </summary>
        public float resolution = 2f;

        public void ApplyConnectionColors(Color lockedColor, Color unlockedColor)
        {
            _visualStateOverridden = false;
            SetFillColors(lockedColor, unlockedColor, 1f);
        }

        public void BeginUnlockFill(Color lockedColor, Color unlockedColor)
        {
            _visualStateOverridden = true;
            SetFillColors(lockedColor, unlockedColor, 0f);
        }

        public void EndUnlockFill(Color lockedColor, Color unlockedColor)
        {
            _visualStateOverridden = false;
            SetFillColors(lockedColor, unlockedColor, 1f);
        }

        /// <summary>
        /// Interpolates radius and angle together around the local-space origin, so the line curves
        /// around that origin instead of running straight.
        /// </summary>
        private static Vector2[] BuildCircularPoints(Vector2 startPos, Vector2 endPos, float resolution)
        {
            var startDist = startPos.magnitude;
            var endDist   = endPos.magnitude;
            var startDeg  = startPos.DegFromDirection();
            var endDeg    = Math.GetClosestAngle(startDeg, endPos.DegFromDirection());

            // A start point at the origin has no direction, so it takes the end angle and the
            // curve becomes a straight radial line.
            if (Mathf.Approximately(startDist, 0f))
                startDeg = endDeg;

            // For example, a 90-degree sweep at resolution 2 gives round(45) = 45 points. A sweep
            // under 3 degrees rounds to 0 or 1 and is raised to the 2-point minimum.
            var count  = math.max((int)math.round(math.abs(endDeg - startDeg) / resolution), 2);
            var result = new Vector2[count];

            for (var i = 0; i < count; i++)
            {
                // t runs from 0 to 1 inclusive, so the first and last points land exactly on the
                // endpoints.
                var t     = i / (float)(count - 1);
                var dist  = math.lerp(startDist, endDist, t);
                var angle = math.lerp(startDeg, endDeg, t);
                result[i] = angle.DirectionFromDeg() * dist;
            }

            return result;
        }
    }
}
