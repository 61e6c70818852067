/*
 * While enabled, listens for RunManager.OnRunEnded, then disables the listed behaviours and
 * deactivates the listed objects; a null or empty array is skipped.
 */
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class DisableOnRoundOver : MonoBehaviour
    {
        [SerializeField] private Behaviour[]  _toDisable;
        [SerializeField] private GameObject[] _toDeactivate;

        private void OnEnable() => RunManager.OnRunEnded                         += OnRoundOver;

        /// <summary>
        /// Unsubscribing here keeps a disabled or destroyed component from reacting to a later run
        /// end.
        /// </summary>
        private void OnDisable() => RunManager.OnRunEnded -= OnRoundOver;

        private void OnRoundOver()
        {
            if (!_toDisable.NullOrEmpty())
            {
                _toDisable.SetEnabled(false);
            }

            if (!_toDeactivate.NullOrEmpty())
            {
                _toDeactivate.SetActive(false);
            }
        }
    }
}
