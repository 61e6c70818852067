/*
 * Maps each Capability value to a PlatformCapabilities flag and deactivates the object on enable
 * when that flag is false. Values outside the enum's cases count as available.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    /// <summary>
    /// Deactivates this GameObject when the running platform does not support this capability.
    /// </summary>
    public class RequirePlatformCapability : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("This object is hidden on any platform without this capability.")]
        private Capability _requires;

        private void OnEnable()
        {
            // The check runs again on every enable, so reactivating the object on an unsupported
            // platform hides it again.
            if (!IsAvailable(_requires))
                gameObject.SetActive(false);
        }

        private static bool IsAvailable(Capability capability)
            => capability switch
            {
                Capability.ChangeResolution
                        => PlatformCapabilities.CanChangeResolution,
                Capability.ControlFrameRate
                        => PlatformCapabilities.CanControlFrameRate,
                Capability.QuitToDesktop
                        => PlatformCapabilities.CanQuitToDesktop,
                Capability.Mouse
                        => PlatformCapabilities.HasMouse,
                Capability.ExternalLinks
                        => PlatformCapabilities.CanOpenExternalLinks,
                Capability.DebugTools
                        => PlatformCapabilities.ShowDebugTools,
                _ => true
            };

        /// <summary>
        /// Unity serializes enums by their integer value, so renumbering these would change what
        /// existing scenes and prefabs select.
        /// </summary>
        public enum Capability
        {
            ChangeResolution = 0,
            ControlFrameRate = 1,
            Mouse = 2,
            QuitToDesktop = 3,
            ExternalLinks = 4,
            DebugTools = 5,
        }
    }
}
