/*
 * Mirrors this component's enabled state onto a set of Behaviours and GameObjects: enabling it
 * enables and activates them, and disabling it disables and deactivates them.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class SharedEnable : MonoBehaviour
    {
        [SerializeField] Behaviour[] _behaviours;
        [SerializeField] GameObject[] _gameObjects;

        void OnEnable()
        {
            SetEnabled(_behaviours, true);
            SetActive(_gameObjects, true);
        }

        void OnDisable()
        {
            SetEnabled(_behaviours, false);
            SetActive(_gameObjects, false);
        }

        static void SetEnabled(Behaviour[] behaviours, bool enabled)
        {
            // A null array, or an unassigned or destroyed entry, is skipped, so partly filled
            // inspector lists work.
            if (behaviours == null) return;

            foreach (var behaviour in behaviours)
            {
                if (behaviour)
                    behaviour.enabled = enabled;
            }
        }

        static void SetActive(GameObject[] gameObjects, bool active)
        {
            if (gameObjects == null) return;

            foreach (var gameObject in gameObjects)
            {
                if (gameObject)
                    gameObject.SetActive(active);
            }
        }
    }
}
