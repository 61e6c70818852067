using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace JalteRio.Utils.Outline
{
    /// <summary>
    /// Draws the targets' silhouettes, spreads their nearest-silhouette positions over the screen by jump flooding,
    /// then blends the outline (pixels within the width of a silhouette) over the camera image.
    /// The material's shader has the passes: 0 silhouette, 1 seed, 2 flood step, 3 composite.
    /// </summary>
    public class JumpFloodOutlinePass : ScriptableRenderPass
    {
        private const int SilhouettePass = 0;
        private const int SeedPass = 1;
        private const int FloodPass = 2;
        private const int CompositePass = 3;

        private static readonly int SilhouetteId = Shader.PropertyToID("_JumpFloodSilhouette");
        private static readonly int PingId = Shader.PropertyToID("_JumpFloodPing");
        private static readonly int PongId = Shader.PropertyToID("_JumpFloodPong");
        private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        private static readonly int StepWidthId = Shader.PropertyToID("_StepWidth");

        private readonly Material _material;
        private readonly float _outlineWidth;

        public JumpFloodOutlinePass(Material material, float outlineWidth)
        {
            _material = material;
            _outlineWidth = outlineWidth;
        }

        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            CommandBuffer cmd = CommandBufferPool.Get(nameof(JumpFloodOutlinePass));
            RenderTextureDescriptor descriptor = renderingData.cameraData.cameraTargetDescriptor;
            descriptor.depthBufferBits = 0;
            cmd.GetTemporaryRT(SilhouetteId, descriptor);
            descriptor.colorFormat = RenderTextureFormat.RGFloat;
            cmd.GetTemporaryRT(PingId, descriptor);
            cmd.GetTemporaryRT(PongId, descriptor);

            cmd.SetRenderTarget(SilhouetteId);
            cmd.ClearRenderTarget(false, true, Color.clear);
            foreach (JumpFloodOutlineTarget target in JumpFloodOutlineTarget.Active)
            {
                cmd.SetGlobalColor(OutlineColorId, target.Color);
                foreach (Renderer renderer in target.Renderers)
                    if (renderer && renderer.enabled)
                        cmd.DrawRenderer(renderer, _material, 0, SilhouettePass);
            }

            cmd.Blit(SilhouetteId, PingId, _material, SeedPass);
            int source = PingId, destination = PongId;
            for (int step = Mathf.NextPowerOfTwo(Mathf.CeilToInt(_outlineWidth)); step >= 1; step /= 2)
            {
                cmd.SetGlobalFloat(StepWidthId, step);
                cmd.Blit(source, destination, _material, FloodPass);
                (source, destination) = (destination, source);
            }

            cmd.SetGlobalFloat(OutlineWidthId, _outlineWidth);
            cmd.Blit(source, renderingData.cameraData.renderer.cameraColorTargetHandle, _material, CompositePass);

            cmd.ReleaseTemporaryRT(SilhouetteId);
            cmd.ReleaseTemporaryRT(PingId);
            cmd.ReleaseTemporaryRT(PongId);
            context.ExecuteCommandBuffer(cmd);
            CommandBufferPool.Release(cmd);
        }
    }
}
