/*
 * Pooled effect wrapping a ParticleSystem. It returns to its pool when Unity sends
 * OnParticleSystemStopped, which requires the system's Stop Action to be set to Callback.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ParticleSystem))]
    public class VFXParticleSystem : VFX
    {
        [SerializeField] private ParticleSystem _particleSystem;
        
        public ParticleSystem ParticleSystem => _particleSystem;
        
        // Called by the ParticleSystem
        public void OnParticleSystemStopped() => Release();

        public static implicit operator ParticleSystem(VFXParticleSystem vfxPS) => vfxPS._particleSystem;
    }
}
