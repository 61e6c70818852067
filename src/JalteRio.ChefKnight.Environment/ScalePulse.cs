/*
 * Pulses localScale between the scale captured on enable and that scale times _maxScaleMultiplier,
 * and restores the captured scale on disable.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Environment
{
    public sealed class ScalePulse : MonoBehaviour
    {
        [SerializeField] private Vector3 _maxScaleMultiplier = new Vector3(1.08f, 1.08f, 1f);
        [SerializeField] private float _cyclesPerSecond = 0.9f;
        [SerializeField] private bool _randomizePhaseOnEnable = true;

        private Vector3 _baseScale;
        private float _phaseOffset;

        private void Awake()
        {
            _baseScale = transform.localScale;
        }

        private void OnEnable()
        {
            // The scale is captured again here because OnDisable restored it, and this also picks
            // up any scale changes made while disabled.
            _baseScale = transform.localScale;
            if (_randomizePhaseOnEnable)
            {
                // A random phase keeps several instances from pulsing in step. When randomizing is
                // off, the offset keeps its last value.
                _phaseOffset = Random.Range(0f, Mathf.PI * 2f);
            }
        }

        private void OnDisable()
        {
            transform.localScale = _baseScale;
        }

        private void Update()
        {
            // The sine is mapped into 0..1. At 0.9 cycles per second, one pulse lasts about 1.11
            // s, going from the base scale to base × 1.08 and back.
            var pulse = (Mathf.Sin(Time.time * _cyclesPerSecond * Mathf.PI * 2f + _phaseOffset) + 1f) * 0.5f;
            var multiplier = Vector3.LerpUnclamped(Vector3.one, _maxScaleMultiplier, pulse);
            transform.localScale = Vector3.Scale(_baseScale, multiplier);
        }
    }
}
