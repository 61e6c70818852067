/*
 * Enlarges a TextMeshPro label on small screens and restores its original sizes when the component
 * is disabled. The original font sizes are captured once, and each application multiplies them
 * rather than the current values, so repeated resizes do not compound. Update re-applies only when
 * the screen width or height changes.
 */
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class SmallScreenTextScaler : MonoBehaviour
    {
        [SerializeField] private TMP_Text _text;
        [SerializeField] private float _smallScreenMultiplier = 1.2f;
        [SerializeField] private int _smallScreenMaxHeight = 900;
        [SerializeField] private int _smallScreenMaxSmallestSide = 800;
        /// <summary>
        /// Captured font sizes. Every multiplier is applied to these, never to the text's current
        /// size.
        /// </summary>
        private float _baseFontSize;
        private float _baseFontSizeMin;
        private float _baseFontSizeMax;
        private bool _hasBaseValues;
        /// <summary>
        /// The starting values of -1 match no real screen size.
        /// </summary>
        private int _lastScreenWidth = -1;
        private int _lastScreenHeight = -1;

        private void Awake()
        {
            EnsureText();
            CaptureBaseValues();
        }

        private void OnEnable()
        {
            EnsureText();
            CaptureBaseValues();
            ApplyForCurrentScreen();
        }

        private void Update()
        {
            // Skips the work while the resolution is unchanged from the last application.
            if (Screen.width == _lastScreenWidth && Screen.height == _lastScreenHeight)
            {
                return;
            }

            ApplyForCurrentScreen();
        }

        private void OnDisable()
        {
            // Puts back the captured sizes so the text is not left scaled while inactive.
            RestoreBaseValues();
        }

        private void EnsureText()
        {
            if (_text)
            {
                return;
            }

            _text = GetComponent<TMP_Text>();
        }

        private void CaptureBaseValues()
        {
            if (_hasBaseValues || !_text)
            {
                return;
            }

            _baseFontSize = _text.fontSize;
            _baseFontSizeMin = _text.fontSizeMin;
            _baseFontSizeMax = _text.fontSizeMax;
            _hasBaseValues = true;
        }

        private void ApplyForCurrentScreen()
        {
            if (!_text)
            {
                return;
            }

            CaptureBaseValues();

            // The multiplier never goes below 1. For example, at 1280×720 the height is ≤ 900, so
            // a size of 24 becomes 28.8; at 1920×1080 neither test passes and the base size is
            // kept.
            float fontMultiplier = IsSmallScreen() ? Mathf.Max(1f, _smallScreenMultiplier) : 1f;
            _text.fontSize = _baseFontSize * fontMultiplier;

            // Auto-size limits are scaled only when auto-sizing is on, while RestoreBaseValues
            // resets them in every case.
            if (_text.enableAutoSizing)
            {
                _text.fontSizeMin = _baseFontSizeMin * fontMultiplier;
                _text.fontSizeMax = _baseFontSizeMax * fontMultiplier;
            }

            _lastScreenWidth = Screen.width;
            _lastScreenHeight = Screen.height;
        }

        private bool IsSmallScreen()
        {
            // The screen counts as small if its height is at most 900 or its shorter side is at
            // most 800.
            return Screen.height <= _smallScreenMaxHeight ||
                   Mathf.Min(Screen.width, Screen.height) <= _smallScreenMaxSmallestSide;
        }

        private void RestoreBaseValues()
        {
            if (!_text || !_hasBaseValues)
            {
                return;
            }

            _text.fontSize = _baseFontSize;
            _text.fontSizeMin = _baseFontSizeMin;
            _text.fontSizeMax = _baseFontSizeMax;
        }
    }
}
