// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, Image, VertexHelper, UIVertex and IMeshModifier (Unity uGUI package): colors and sprites kept as set; dirty graphics rebuild their vertices through their mesh modifiers.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Graphics keep only their color, sprite and fill amount and rebuild vertices through their
    /// mesh modifiers; none of uGUI's drawing or layout is done.
    /// </summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
        public static UIVertex simpleVert => new() { position = Vector3.zero, color = Color.white };
    }

    public class VertexHelper : System.IDisposable
    {
        readonly List<UIVertex> m_Vertices = new();

        public VertexHelper() { }
        public VertexHelper(Mesh m) => m_Vertices.AddRange(m.vertices);

        public int currentVertCount => m_Vertices.Count;
        public void Clear() => m_Vertices.Clear();
        public void AddVert(UIVertex v) => m_Vertices.Add(v);
        /// <summary>
        /// The indices are ignored in this stub, while uGUI's VertexHelper records them as a
        /// triangle for the mesh.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2) { }
        public void FillMesh(Mesh mesh) => mesh.vertices = m_Vertices.ToArray();
        public void Dispose() => m_Vertices.Clear();
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;
        bool m_VertsDirty = true;
        internal readonly VertexHelper m_Mesh = new();

        protected Graphic() { }

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        protected bool useLegacyMeshGeneration { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (!m_CanvasRenderer) m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        public virtual void SetVerticesDirty() => m_VertsDirty = true;

        internal static void RebuildDirty()
        {
            foreach (var g in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
                if (g.m_VertsDirty && g.isActiveAndEnabled) g.Rebuild();
        }

        /// <summary>
        /// Unlike uGUI, the graphic adds no vertices of its own before the mesh modifiers run, so
        /// they start from an empty list.
        /// </summary>
        void Rebuild()
        {
            m_VertsDirty = false;
            m_Mesh.Clear();
            foreach (var c in GetComponents<Component>())
                if (c is IMeshModifier modifier && (c is not Behaviour b || b.enabled)) modifier.ModifyMesh(m_Mesh);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
    }
}
