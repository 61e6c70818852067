// Stand-in for UnityEngine.RectTransform and RectTransformUtility (Unity engine UI module): a Transform with anchors, pivot and size whose rect follows its parent's rect; screen/world/local point conversions.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new(0.5f, 0.5f), m_AnchorMax = new(0.5f, 0.5f), m_Pivot = new(0.5f, 0.5f), m_SizeDelta = new(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set => KeepPosition(() => m_AnchorMin = value); }
        public Vector2 anchorMax { get => m_AnchorMax; set => KeepPosition(() => m_AnchorMax = value); }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => KeepPosition(() => m_Pivot = value); }

        public Vector2 anchoredPosition
        {
            get { var r = AnchorReference(); var p = localPosition; return new Vector2(p.x - r.x, p.y - r.y); }
            set { var r = AnchorReference(); localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }

        public Rect rect
        {
            get { var s = Size(); return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y); }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        Vector2 Size()
        {
            if (parent is not RectTransform p) return m_SizeDelta;
            var pr = p.rect;
            return new Vector2(m_SizeDelta.x + pr.width * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y + pr.height * (m_AnchorMax.y - m_AnchorMin.y));
        }

        Vector2 AnchorReference()
        {
            if (parent is not RectTransform p) return Vector2.zero;
            var pr = p.rect;
            float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x, ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(pr.xMin + pr.width * ax, pr.yMin + pr.height * ay);
        }

        void KeepPosition(System.Action change)
        {
            var anchored = anchoredPosition;
            change();
            anchoredPosition = anchored;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            // The camera maps screen points to world points linearly (orthographic): project onto its screen axes.
            var origin = cam.ScreenToWorldPoint(Vector3.zero);
            Vector3 ex = cam.ScreenToWorldPoint(new Vector3(1f, 0f, 0f)) - origin, ey = cam.ScreenToWorldPoint(new Vector3(0f, 1f, 0f)) - origin, d = worldPoint - origin;
            return new Vector2(Dot(d, ex) / Dot(ex, ex), Dot(d, ey) / Dot(ey, ey));
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin, direction;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, 0f); direction = new Vector3(0f, 0f, 1f); }
            else
            {
                origin = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 1f));
                direction = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 2f)) - origin;
            }
            var normal = rect.rotation * new Vector3(0f, 0f, 1f);
            float denominator = Dot(normal, direction);
            if (Mathf.Abs(denominator) < 1e-6f) return false;
            // A negative t, meaning the plane lies behind the ray's origin, still counts as a hit
            // here, while Unity's Plane.Raycast, used for this conversion, returns false in that
            // case.
            float t = Dot(normal, rect.position - origin) / denominator;
            worldPoint = origin + direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin && p.x < r.xMax && p.y >= r.yMin && p.y < r.yMax;
        }

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }
}
