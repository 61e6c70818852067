/*
 * Builds four localized prompt strings from the "Generic" table and stores them in static fields
 * before the first scene loads.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace JalteRio.ChefKnight.UI
{
    public static class AccountPrompt
    {
        private static PromptText _title;
        private static PromptText _body;
        private static PromptText _returnLabel;
        private static PromptText _userMenuLabel;
        
        /// <summary>
        /// Unity calls this once before the first scene loads; each assignment needs PromptText to
        /// accept a LocalizedString.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            _title = new LocalizedString("Generic", "Account");
            _body = new LocalizedString("Generic", "Account Body");
            _returnLabel = new LocalizedString("Generic", "Main Menu");
            _userMenuLabel = new LocalizedString("Generic", "User Menu");
        }
    }
}
