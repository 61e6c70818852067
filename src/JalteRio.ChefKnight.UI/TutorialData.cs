/*
 * Stores a tutorial's localized description and its window prefab as a read-only asset.
 * TryLoadTutorial passes the asset itself to the save data's seen-tutorial calls.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.UI
{
    [CreateAssetMenu(menuName = "Game/Tutorial", fileName = "Tutorial", order = 1)]
    public class TutorialData : ScriptableObject
    {
        [SerializeField] private LocalizedString _description;
        [SerializeField] private TutorialWindow _window;

        public LocalizedString Description => _description;
        public TutorialWindow Window => _window;
    }
}
