using UnityEngine.Rendering.Universal;

namespace JalteRio.Utils.Outline
{
    // URP renderer feature that draws the outlines of the enabled JumpFloodOutlineTargets; its pass is the renderer's work.
    public class JumpFloodOutlineFeature : ScriptableRendererFeature
    {
    }
}
