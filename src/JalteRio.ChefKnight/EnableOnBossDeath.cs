/*
 * Waits for a boss death while enabled and, if the selected biome matches the configured one,
 * enables the chosen component and then destroys this GameObject, so it can fire only once.
 */
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class EnableOnBossDeath : MonoBehaviour
    {
        [SerializeField]
        private Behaviour _toEnable;
        [SerializeField]
        private int _biome;

        private void OnEnable()
        {
            RunManager.BossDeath += OnBossDeath;
        }

        private void OnDisable()
        {
            RunManager.BossDeath -= OnBossDeath;
        }

        private void OnBossDeath()
        {
            var currentBiome = MMSingleton<GameManager>.Instance.BiomeSelection.SelectedBiome;
            if (_biome != currentBiome)
            {
                return;
            }

            _toEnable.enabled = true;
            Destroy(gameObject);
        }
    }
}
