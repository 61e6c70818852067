/*
 * MMFeedbacks feedback that takes a particle effect from the shared VFX pool and plays it. It
 * plays at the feedback's position, or at offset converted from spawnPosition's local space when
 * that transform is assigned. The pool handle is fetched once during initialization and only for
 * active feedbacks, so VFXPool.Instance must exist before then.
 */
using System;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    /// <summary>
    /// This feedback will instantiate the specified ParticleSystem at the specified position on Start or on Play.
    /// </summary>
    [Serializable]
    [AddComponentMenu("")]
    [FeedbackPath("Particles/Spawn Pooled Particles")]
    [FeedbackHelp("This feedback will instantiate the specified ParticleSystem at the specified position on Start or on Play.")]
    public class SpawnPooledParticles : MMF_Feedback
    {
        #region Particles Instantiation
        /// the particle system to spawn
        [MMFInspectorGroup("Particles Instantiation", true, 37)]
        [Tooltip("The particle system to spawn")]
        public VFXParticleSystem ParticlesPrefab;
        /// <summary>
        /// When assigned, this transform's space replaces the position passed to the feedback.
        /// </summary>
        public Transform spawnPosition;
        /// <summary>
        /// Local offset in spawnPosition's space, ignored when spawnPosition is unset.
        /// </summary>
        public Vector2 offset;

        MultiPool<VFX>.Handle _pool;

        #endregion

        protected override void CustomInitialization(MMF_Player owner)
        {
            // Inactive feedbacks never fetch a pool handle.
            if (!Active) return;
            _pool = VFXPool.Instance[ParticlesPrefab];
        }
        protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f)
        {
            // For an unrotated, unscaled transform at (5, 2), an offset of (1, 0) gives (6, 2, 0).
            if (spawnPosition)
                position = spawnPosition.TransformPoint(offset);
            (_pool.Get(position, Quaternion.identity) as VFXParticleSystem).ParticleSystem.Play();
        }
    }
}
