/*
 * Counts the damage events of the trigger component on the same object and releases the hazard
 * once the count reaches the limit; the count starts again from zero each time the component is
 * enabled.
 */
using JalteRio.ChefKnight.Environment;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [ RequireComponent( typeof(DealDamageOnTrigger), typeof(Hazard) ) ]
    public class LimitHitCount : MonoBehaviour
    {
    #region Fields
        [ SerializeField ]
        private uint _maxHitCount = 5;

        [ SerializeField ]
        private DealDamageOnTrigger _dealDamageOnTrigger;

        [ SerializeField ]
        private Hazard _hazard;

        private uint _hitCount;
    #endregion

    #region Messages
        private void OnEnable()
        {
            _dealDamageOnTrigger.DamageDealt += OnDamageDealt;
            _hitCount = 0;
        }

        private void OnDisable()
        {
            _dealDamageOnTrigger.DamageDealt -= OnDamageDealt;
        }
    #endregion

    #region Methods: Events
        private void OnDamageDealt( IDamageable _ )
        {
            _hitCount++;

            // With the default of 5, the fifth hit releases the hazard; a limit of 0 or 1 releases
            // it on the first hit.
            if ( _hitCount >= _maxHitCount )
            {
                _hazard.Release();
            }
        }
    #endregion
    }
}
