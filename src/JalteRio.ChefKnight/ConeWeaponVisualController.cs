/*
 * Drives the cone weapon's visuals. It scales a cone transform to the weapon's range, writes the
 * cone angle and two derived arc values to the background material, scales the charge fill each
 * frame from a small minimum up to full size, and plays feedbacks on attack and throw events. The
 * range and angle are read again on enable, on every stats change and on every adrenaline state
 * change, so those visuals follow upgrades and boosts.
 */
using MoreMountains.Feedbacks;
using UnityEngine;
using static UnityEngine.Object;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(MeleeConeWeapon))]
    public class ConeWeaponVisualController : MonoBehaviour
    {
        #region Shader Keys
        private static readonly int Angle = Shader.PropertyToID("_Angle");
        private static readonly int Arc1 = Shader.PropertyToID("_Arc1");
        private static readonly int Arc2 = Shader.PropertyToID("_Arc2");
        #endregion

        #region Fields
        [SerializeField]
        private MeleeConeWeapon _weapon;
        [SerializeField]
        private Transform _coneLengthController;
        [SerializeField]
        private SpriteRenderer _coneBackground;
        [SerializeField]
        private SpriteRenderer _coneChargeFill;
        [SerializeField]
        private MMF_Player _attackFeedback;
        [SerializeField]
        private MMF_Player _throwFeedback;
        
        private Material _coneMaterial;
        private float _currentConeRange;
        private float _effectiveMinChargingSize;
        /// <summary>
        /// Smallest fill size before it is divided by the cone range in RefreshConeVisuals; a range
        /// of 5 gives a minimum fill scale of 0.02.
        /// </summary>
        private readonly float minSize = 0.1f;
        /// <summary>
        /// Floor on the range, so the division in RefreshConeVisuals never divides by zero.
        /// </summary>
        private const float MinConeRange = 0.0001f;
        #endregion

        #region MonoBehaviour
        private void Awake()
        {
            // Uses the shared material, so the shader values set below reach every renderer that
            // uses this material.
            _coneMaterial = _coneBackground.sharedMaterial;
        }

        private void OnEnable()
        {
            _weapon.OnAttackStarted += OnAttackStarted;
            _weapon.OnSingleThrow += OnSingleThrow;
            AdrenalineBoostManager.OnStateChanged += OnAdrenalineStateChanged;
            PlayerStatsManager.OnStatsChanged += RefreshConeVisuals;
            RefreshConeVisuals();
        }

        private void RefreshConeVisuals()
        {
            _currentConeRange = SanitizePositive(_weapon.BaseRange, MinConeRange);
            _coneLengthController.localScale = Vector3.one * _currentConeRange;
            _effectiveMinChargingSize = minSize / _currentConeRange;

            // A zero or invalid angle falls back to 0.
            float coneAngle = SanitizePositive(_weapon.BaseAngle, 0f);
            _coneMaterial.SetFloat(Angle, coneAngle);
            _coneMaterial.SetFloat(Arc1, coneAngle * 0.5f);
            // Derived from the angle: 60° gives Arc1 30 and Arc2 270.
            _coneMaterial.SetFloat(Arc2, 360f - coneAngle * 1.5f);
        }

        private void OnDisable()
        {
            _weapon.OnAttackStarted -= OnAttackStarted;
            _weapon.OnSingleThrow -= OnSingleThrow;
            AdrenalineBoostManager.OnStateChanged -= OnAdrenalineStateChanged;
            PlayerStatsManager.OnStatsChanged -= RefreshConeVisuals;
        }

        private void Update()
        {
            float chargePercent = _weapon.CurrentAttackChargePercent;
            // A NaN or infinite charge is shown as empty.
            if (!IsFinite(chargePercent))
            {
                chargePercent = 0f;
            }

            // Charge 0 gives the minimum size, 1 gives full size, and values outside 0..1 are
            // clamped first.
            var chargeScaleAmount = Mathf.Lerp(_effectiveMinChargingSize, 1, Mathf.Clamp01(chargePercent));
            _coneChargeFill.transform.localScale = new Vector3(chargeScaleAmount, chargeScaleAmount, chargeScaleAmount);
        }

        private static float SanitizePositive( float value, float fallback )
        {
            // A non-finite value or one at or below the fallback becomes the fallback: (−3, 0)
            // gives 0 and (NaN, 0.0001) gives 0.0001.
            return !IsFinite( value ) || value <= fallback ? fallback : value;
        }

        private static bool IsFinite( float value )
        {
            return !float.IsNaN( value ) && !float.IsInfinity( value );
        }
        #endregion

        #region Event Handlers
        private void OnAdrenalineStateChanged(AdrenalineBoostManager.StateChangedEvent _)
        {
            RefreshConeVisuals();
        }

        private void OnAttackStarted()
        {
            _attackFeedback.PlayFeedbacks();
        }

        private void OnSingleThrow()
        {
            _throwFeedback.PlayFeedbacks();
        }
        #endregion
    }
}
