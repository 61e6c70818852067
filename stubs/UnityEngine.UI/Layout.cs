// Stand-in for UnityEngine.UI.LayoutGroup, HorizontalLayoutGroup, GridLayoutGroup and LayoutRebuilder, with UnityEngine.RectOffset (Unity uGUI package): settings kept as set; a forced rebuild places the active children in a row or in grid cells from the top-left.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [System.Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>
        /// This RectOffset has no bottom property, unlike Unity's RectOffset, which also has
        /// bottom, horizontal and vertical.
        /// </summary>
        [SerializeField] protected RectOffset m_Padding = new();
        public RectOffset padding => m_Padding;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                    if (transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) list.Add(child);
                return list;
            }
        }

        internal abstract void Arrange();

        protected static void Place(RectTransform child, float x, float y, Vector2 size)
        {
            child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = size;
            child.anchoredPosition = new Vector2(x + size.x * child.pivot.x, -y - size.y * (1f - child.pivot.y));
        }
    }

    public class HorizontalLayoutGroup : LayoutGroup
    {
        [SerializeField] float m_Spacing;

        internal override void Arrange()
        {
            float x = m_Padding.left;
            foreach (var child in rectChildren)
            {
                // Each child keeps its own sizeDelta and the group ignores alignment, unlike
                // Unity's HorizontalLayoutGroup, which sizes children from their layout sizes and
                // control/expand settings.
                var size = child.sizeDelta;
                Place(child, x, m_Padding.top, size);
                x += size.x + m_Spacing;
            }
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] Vector2 m_CellSize = new(100f, 100f);
        [SerializeField] Vector2 m_Spacing;
        public Vector2 cellSize => m_CellSize;
        public Vector2 spacing => m_Spacing;

        internal override void Arrange()
        {
            var self = transform as RectTransform;
            float width = self ? self.rect.width : 0f;
            int columns = Mathf.Max(1, Mathf.FloorToInt((width - m_Padding.left - m_Padding.right + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
            var children = rectChildren;
            // Cells always run left to right, then downward from the top-left, ignoring
            // startCorner, startAxis and constraint, which Unity's GridLayoutGroup honours.
            for (int i = 0; i < children.Count; i++)
                Place(children[i], m_Padding.left + i % columns * (m_CellSize.x + m_Spacing.x), m_Padding.top + i / columns * (m_CellSize.y + m_Spacing.y), m_CellSize);
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot) return;
            foreach (var group in layoutRoot.GetComponentsInChildren<LayoutGroup>())
                if (group.enabled) group.Arrange();
        }
    }
}
