/*
 * Each time the component is enabled, it picks one inspector-set sprite pair at random. It applies
 * that pair's two sprites and particle start colour to whichever of the two renderers and the
 * particle system are assigned, and skips any that are not.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class AssignRandomSpriteOnEnable : MonoBehaviour
    {
        [SerializeField]
        private SpritePairData[] _spritePairs;
        [SerializeField]
        private SpriteRenderer _spriteRenderer1;
        [SerializeField]
        private SpriteRenderer _spriteRenderer2;
        [SerializeField]
        private ParticleSystem _particleSystem;

        [System.Serializable]
        public struct SpritePairData
        {
            public Sprite sprite1;
            public Sprite sprite2;
            public Color particleColor1;
        }

        private void OnEnable()
        {

            // The integer overload of Random.Range excludes its upper bound, so the index runs
            // from 0 to Length-1; the array must hold at least one entry for the lookups below.
            var randIndex=Random.Range(0, _spritePairs.Length);

            if (_spriteRenderer1)
            {
                _spriteRenderer1.sprite = _spritePairs[randIndex].sprite1;
            }

            if (_spriteRenderer2)
            {
                _spriteRenderer2.sprite = _spritePairs[randIndex].sprite2;
            }

            if (_particleSystem)
            {
                // The main module is a struct wrapper around the particle system, so setting
                // startColor through this local copy still changes the system itself.
                var main = _particleSystem.main;
                main.startColor=_spritePairs[randIndex].particleColor1;
            }
        }
        
    }
}
