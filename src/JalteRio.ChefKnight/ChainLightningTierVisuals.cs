/*
 * Pairs a hit particle effect with a chain material, editable in the inspector.
 */
using System;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [Serializable]
    public struct ChainLightningTierVisuals
    {
        public VFXParticleSystem hitVFX;
        public Material chainMaterial;
    }
}
