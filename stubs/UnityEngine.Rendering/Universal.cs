// Stand-in for UnityEngine.Rendering.Universal (Unity URP package): Bloom, Light2D, ScriptableRendererFeature and FullScreenPassRendererFeature as the game names them; they keep the values set and render nothing.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity = new(0f, 0f);
    }

    public sealed class Light2D : MonoBehaviour
    {
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] float m_PointLightOuterRadius = 1f;

        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float pointLightOuterRadius { get => m_PointLightOuterRadius; set => m_PointLightOuterRadius = value; }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField] bool m_Active = true;

        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;
    }

    public class FullScreenPassRendererFeature : ScriptableRendererFeature
    {
        public Material passMaterial;
    }
}
