/*
 * Compares the chosen family with PlatformCapabilities.Current on every enable. Any family value
 * other than Console, Desktop or Mobile counts as available, so the object stays active.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Deactivates this GameObject when the running platform is different from its target platform.
    /// </summary>
    public class RequirePlatform : MonoBehaviour
    {
        [SerializeField]
        private PlatformCapabilities.Family _platform;

        private void OnEnable()
        {
            // Once deactivated, the object stays off until something else activates it, which runs
            // this check again.
            if (!IsAvailable(_platform))
                gameObject.SetActive(false);
        }

        private static bool IsAvailable(PlatformCapabilities.Family capability)
            => capability switch
            {
                PlatformCapabilities.Family.Console
                        => PlatformCapabilities.Current == PlatformCapabilities.Family.Console,
                PlatformCapabilities.Family.Desktop
                        => PlatformCapabilities.Current == PlatformCapabilities.Family.Desktop,
                PlatformCapabilities.Family.Mobile
                        => PlatformCapabilities.Current == PlatformCapabilities.Family.Mobile,
                _ => true
            };
    }
}
