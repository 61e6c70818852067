/*
 * Keeps one static player-API reference, which is cleared when Unity registers subsystems at the
 * start of play.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace Unity.Multiplayer.PlayMode
{
    [MovedFrom(true, "Unity.Multiplayer.Playmode", "Unity.Multiplayer.Playmode")]
    public static class CurrentPlayer
    {
        private static CurrentPlayerApi s_CurrentPlayerApi;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ReloadLatestTagsOnEnterPlaymode()
        {
            // Static fields survive between play sessions when domain reload is off, so this reset
            // avoids keeping a stale reference.
            s_CurrentPlayerApi = null;
        }
        
    }
}
