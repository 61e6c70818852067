/*
 * Stops game time while this object is enabled and sets the time scale to 1 when it is disabled.
 */
using UnityEngine;
namespace JalteRio.ChefKnight
{
    public class PauseOnEnable : MonoBehaviour {
        void OnEnable() => Time.timeScale = 0;

        void OnDisable() => Time.timeScale = 1;
    }
}
