/*
 * Pooled effect wrapping a SpriteRenderer, exposed by a property and an implicit conversion; it
 * adds no release logic of its own.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public class VFXSprite : VFX
    {
        [SerializeField] private SpriteRenderer _spriteRenderer;
        
        public SpriteRenderer SpriteRenderer => _spriteRenderer;

        public static implicit operator SpriteRenderer(VFXSprite vfxSprite) => vfxSprite._spriteRenderer;
    }
}
