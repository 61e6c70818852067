// Stand-in for UnityEngine.Canvas, RenderMode and CanvasRenderer (Unity engine UI module): render settings kept as set, the root canvas lookup, an alpha that draws nothing, ForceUpdateCanvases rebuilding dirty graphics.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c && c) root = c;
                return root;
            }
        }

        public static void ForceUpdateCanvases() => UI.Graphic.RebuildDirty();
    }

    public sealed class CanvasRenderer : Component
    {
        public void SetAlpha(float alpha) { }
    }
}
