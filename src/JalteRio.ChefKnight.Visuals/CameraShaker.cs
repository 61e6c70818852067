/*
 * Scales each camera shake request by the player's screen-shake setting before handing it to the
 * MoreMountains shaker.
 */
using MoreMountains.Feedbacks;
using UnityEngine;
using static JalteRio.ChefKnight.IO.SettingsData;

namespace JalteRio.ChefKnight.Visuals
{
    public class CameraShaker : MMCameraShaker
    {
        public override void ShakeCamera(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool useUnscaledTime)
        {
            amplitude *= IO.SettingsData.Instance[SettingFloat.ScreenShake];

            // A setting of zero gives a zero amplitude, and the shake is skipped entirely.
            if (Mathf.Approximately(amplitude, 0.0f)) return;

            base.ShakeCamera(duration, amplitude, frequency, amplitudeX, amplitudeY, amplitudeZ, useUnscaledTime);
        }
    }
}
