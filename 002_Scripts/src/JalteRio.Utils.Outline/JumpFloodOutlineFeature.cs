using UnityEngine.Rendering.Universal;

namespace JalteRio.Utils.Outline
{
    /// <summary>URP renderer feature that draws the outlines of the enabled JumpFloodOutlineTargets; its pass is the renderer's work, switched by SetActive.</summary>
    public class JumpFloodOutlineFeature : ScriptableRendererFeature
    {
    }
}
