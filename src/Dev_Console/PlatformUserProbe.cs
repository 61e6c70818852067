/*
 * Logs at Start the active PlatformUser provider's type, plus the sign-in state, profile id and
 * display name it reports.
 */
using JalteRio.ChefKnight.IO;
using UnityEngine;

public class PlatformUserProbe : MonoBehaviour
{
    void Start()
    {
        Debug.Log($"[Probe] provider={PlatformUser.Provider.GetType().Name} " +
                  $"requiresSignIn={PlatformUser.RequiresSignIn} signedIn={PlatformUser.IsSignedIn} " +
                  $"profile={PlatformUser.ProfileId} name='{PlatformUser.DisplayName}'");
    }
}
