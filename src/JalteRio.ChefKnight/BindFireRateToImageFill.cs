/*
 * Copies the serialized component's attack timer fraction into a UI image's fill amount every
 * LateUpdate, so the image follows the timer.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public class BindFireRateToImageFill : MonoBehaviour
    {
    #region Fields
        [ SerializeField ]
        private MonoBehaviour _attackTimer;

        [ SerializeField ]
        private Image _image;
    #endregion

    #region Properties
        /// <summary>
        /// Cast on each access; a component that does not implement IAttackTimer gives null here.
        /// </summary>
        private IAttackTimer AttackTimer => _attackTimer as IAttackTimer;
    #endregion

    #region Messages
        private void LateUpdate()
        {
            _image.fillAmount = AttackTimer.Percentage();
        }
    #endregion
    }
}
