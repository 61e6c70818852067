/*
 * Draws a polyline in UI space by replacing the graphic's mesh with one thick quad per segment
 * between consecutive points. It can also draw the whole line in an unfilled colour and then
 * overlay a filled colour along the first FillAmount fraction of the line's total length, cutting
 * the last segment partway. Both fill colours take their alpha from the graphic's own colour.
 * FillAmount and the fill-colour methods mark the vertices dirty so that the mesh is rebuilt.
 */
using JalteRio.Utils;
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class LineGraphic : MaskableGraphic, IMeshModifier
    {
        const int QUAD_VERTICES = 4;

        public Vector2[] points; //In pixel coordinates
        public float FillAmount
        {
            get => _fillAmount;
            set
            {
                value = Mathf.Clamp01(value);
                // The value is clamped to 0–1, and a value that is approximately unchanged does
                // not trigger a rebuild.
                if (Mathf.Approximately(_fillAmount, value))
                {
                    return;
                }

                _fillAmount = value;
                SetVerticesDirty();
            }
        }
        /// <summary>
        /// Full width of the line; each quad extends half of it to either side of the segment.
        /// </summary>
        public float thickness = 10;
        public bool center = true;
        [SerializeField]
        private bool _useFillColors;
        [SerializeField]
        private Color _unfilledColor = Color.white;
        [SerializeField]
        private Color _filledColor = Color.white;
        [SerializeField]
        [Range(0f, 1f)]
        private float _fillAmount = 1f;

        protected LineGraphic()
        {
            useLegacyMeshGeneration = false;
        }

        public void ModifyMesh(VertexHelper vh)
        {
            // Clearing discards any vertices already in the helper, so only the line quads remain;
            // fewer than two points leaves the graphic empty.
            vh.Clear();

            if (points == null || points.Length < 2)
            {
                return;
            }

            // With center set, points are shifted by half the rect size, so point (0,0) lands at
            // -sizeDelta/2 in local space.
            Vector2 offset = center ? rectTransform.sizeDelta / 2 : Vector2.zero;

            // Create quads for each line segment
            void CreateLineVertices(ReadOnlySpan<Vector2> linePoints, Color lineColor)
            {
                for (int i = 0; i < linePoints.Length - 1; i++)
                {
                    CreateLineSegment(linePoints[i] - offset, linePoints[i + 1] - offset, vh, lineColor);
                }
            }

            void CreateFilledLineVertices(ReadOnlySpan<Vector2> linePoints, Color lineColor, float fillAmount)
            {
                float totalLength = 0f;
                for (int i = 0; i < linePoints.Length - 1; i++)
                {
                    totalLength += Vector2.Distance(linePoints[i], linePoints[i + 1]);
                }

                if (totalLength <= Mathf.Epsilon)
                {
                    return;
                }

                // Walk the segments spending the length budget. For points (0,0), (100,0),
                // (100,50) the total is 150, and fill 0.8 gives 120, so the first segment is drawn
                // whole and the second only up to t = 20/50, ending at (100,20).
                float remainingLength = totalLength * fillAmount;
                for (int i = 0; i < linePoints.Length - 1 && remainingLength > 0f; i++)
                {
                    Vector2 start = linePoints[i];
                    Vector2 end = linePoints[i + 1];
                    float segmentLength = Vector2.Distance(start, end);
                    // Zero-length segments have no direction and would divide by zero below, so
                    // they are skipped.
                    if (segmentLength <= Mathf.Epsilon)
                    {
                        continue;
                    }

                    if (remainingLength >= segmentLength)
                    {
                        CreateLineSegment(start - offset, end - offset, vh, lineColor);
                        remainingLength -= segmentLength;
                    }
                    else
                    {
                        Vector2 partialEnd = Vector2.Lerp(start, end, remainingLength / segmentLength);
                        CreateLineSegment(start - offset, partialEnd - offset, vh, lineColor);
                        return;
                    }
                }
            }

            if (!_useFillColors)
            {
                CreateLineVertices(points, color);
                return;
            }

            // The unfilled line is added first and the filled part after it, so the filled quads
            // are drawn over it.
            CreateLineVertices(points, ApplyAlpha(_unfilledColor));
            if (_fillAmount <= 0f)
            {
                return;
            }

            CreateFilledLineVertices(points, ApplyAlpha(_filledColor), _fillAmount);
        }

        /// <summary>
        /// Mesh overload: wraps the mesh in a VertexHelper, rebuilds it through the same path and
        /// writes the result back.
        /// </summary>
        public void ModifyMesh(Mesh mesh)
        {
            using (var vh = new VertexHelper(mesh))
            {
                ModifyMesh(vh);
                vh.FillMesh(mesh);
            }
        }

        public void SetFillColors(Color unfilledColor, Color filledColor, float fillAmount = 1f)
        {
            _useFillColors = true;
            _unfilledColor = unfilledColor;
            _filledColor = filledColor;
            _fillAmount = Mathf.Clamp01(fillAmount);
            SetVerticesDirty();
        }

        public void DisableFillColors()
        {
            if (!_useFillColors)
            {
                return;
            }

            _useFillColors = false;
            SetVerticesDirty();
        }

        private Color ApplyAlpha(Color baseColor)
        {
            // Multiplying by the graphic's alpha lets a fade of the graphic's colour fade both
            // fill colours too.
            baseColor.a *= color.a;
            return baseColor;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void CreateLineSegment(Vector2 point1, Vector2 point2, VertexHelper vh, Color segmentColor)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = segmentColor;

            Span<float2> quadVertices = stackalloc float2[QUAD_VERTICES];
            // Half the thickness is passed as the offset to each side, and the four corners go
            // into a stack buffer instead of a heap allocation per segment.
            MeshGeneration.CreateLineQuad(thickness * .5f, point1, point2, quadVertices);

            // Add vertices to VertexHelper
            int vertexIndex = vh.currentVertCount;
            for (int j = 0; j < quadVertices.Length; j++)
            {
                vertex.position = (Vector2)quadVertices[j];
                vh.AddVert(vertex);
            }

            // Add triangles for the quad (2 triangles per quad)
            vh.AddTriangle(vertexIndex, vertexIndex + 1, vertexIndex + 3);
            // Together with the triangle above, (0,1,3) and (0,3,2) cover the quad, indexed from
            // the first vertex this call added.
            vh.AddTriangle(vertexIndex, vertexIndex + 3, vertexIndex + 2);
        }
    }
}
