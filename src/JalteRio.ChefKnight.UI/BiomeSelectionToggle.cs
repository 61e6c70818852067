/*
 * Drives one biome toggle. UpdateButton stores the biome index, lock state and owning
 * BiomeSelection. OnValueChanged reports that index back to the owner when the toggle turns on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(Toggle))]
    public class BiomeSelectionToggle : MonoBehaviour
    {
        [field:SerializeField] public Toggle _toggle { get; private set; }
        [SerializeField] private GameObject lockedImage;
        private ScaleOnHighlight _scaleOnHighlight;
        private BiomeSelection _biomeSelection;

        public int BiomeIndex { get; set; }
        
        private void Awake()
        {
            _scaleOnHighlight = GetComponent<ScaleOnHighlight>();
        }
        
        public void UpdateButton(int biomeIndex, bool isUnlocked, BiomeSelection biomeSelection)
        {
            BiomeIndex = biomeIndex;
            _toggle.interactable = isUnlocked;
            lockedImage.SetActive(!isUnlocked);
            
            _biomeSelection = biomeSelection;
        }

        /// <summary>
        /// Sets the state without raising the toggle's events. It then refreshes the highlight
        /// scale, looking the component up again if Awake has not cached it yet.
        /// </summary>
        public void SetIsOnWithoutNotify(bool isOn)
        {
            _toggle.SetIsOnWithoutNotify(isOn);
            
            if (_scaleOnHighlight is null)
            {
                _scaleOnHighlight = GetComponent<ScaleOnHighlight>();
            }
            _scaleOnHighlight?.RefreshToggleHighlightState();
        }
        
        public void OnValueChanged()
        {
            // Turning off reports nothing. UpdateButton must have run first, because only it sets
            // _biomeSelection.
            if (_toggle.isOn)
            {
                _biomeSelection.OnBiomeSelected(BiomeIndex);
            }
        }
    }
}
