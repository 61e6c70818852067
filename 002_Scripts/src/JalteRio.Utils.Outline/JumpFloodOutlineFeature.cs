using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace JalteRio.Utils.Outline
{
    /// <summary>URP renderer feature that outlines the enabled JumpFloodOutlineTargets; SetActive(false) hides all outlines.</summary>
    public class JumpFloodOutlineFeature : ScriptableRendererFeature
    {
        [SerializeField] private Material _material;
        [SerializeField, Min(1f)] private float _outlineWidth = 4f;
        [SerializeField] private RenderPassEvent _renderPassEvent = RenderPassEvent.AfterRenderingTransparents;

        private JumpFloodOutlinePass _pass;

        public override void Create()
        {
            _pass = new JumpFloodOutlinePass(_material, _outlineWidth) { renderPassEvent = _renderPassEvent };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (_material && JumpFloodOutlineTarget.Active.Count > 0)
                renderer.EnqueuePass(_pass);
        }
    }
}
