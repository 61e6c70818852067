/*
 * Builds the title scene in code. Content is loaded first, then the systems object gets the event
 * system, input, sound manager and looping title music. A title canvas follows, whose main menu
 * and sign-in gate start inactive under a TitleScreenGate. The main menu's buttons call into
 * MainMenuButtons and ResetProgress, and the settings screen is built under the same canvas.
 * BuildGameMenu adds the return-to-title and unlock-everything buttons to another scene's canvas,
 * and IntroCutscene builds the cutscene prefab.
 */
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.UI.Settings;
using JalteRio.ChefKnight.Visuals;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;

namespace ChefKnight.Example
{
    // Scene 0: the title screen.
    public static class TitleScene
    {
        /// <summary>
        /// Content.Load comes first because the confirm and prompt sounds it provides are read
        /// further down.
        /// </summary>
        public static void Build()
        {
            Content.Load();
            var systems = Make.Object("Systems");
            systems.Add<EventSystem>();
            Make.Object("Sound Manager").Add<MMSoundManager>();
            Make.Object("Input").Add<InputListener>();
            // The music source lives on systems, loops a 60-second clip and starts playing at
            // once. The same source is given to the menu as _backgroundMusic.
            var music = systems.Add<AudioSource>();
            music.clip = Make.Clip("Title Theme", 60f);
            music.loop = true;
            music.Play();

            var canvas = Make.UI("Title Canvas");
            canvas.Add<Canvas>();
            var mainMenu = Make.UI("Main Menu", canvas.transform, active: false);
            var gate = Make.UI("Sign-in Gate", canvas.transform, active: false);
            // Nothing in this method turns the menu or the gate on; that is left to
            // TitleScreenGate, which receives both objects.
            canvas.Add<TitleScreenGate>(("_titleScreen", mainMenu), ("_gateVisuals", gate), ("_confirmSound", Content.ConfirmSound));

            var textBox = Make.UI("Text Box", canvas.transform).Add<TextBox>();
            textBox.Set("_title", Make.Label("Text Box Title", textBox.transform)).Set("_body", Make.Label("Text Box Body", textBox.transform));
            textBox.Set("_confirm", Make.Button("Confirm", textBox.transform, textBox.InvokeConfirm));

            var menu = mainMenu.Add<MainMenuButtons>(
                ("_ui", canvas),
                ("_backgroundMusic", music),
                ("_hideDuringCutscene", mainMenu),
                ("_startGameTitle", Make.String("StartGame.Title")),
                ("_startGameBody", Make.String("StartGame.Body")),
                ("_startCutscene", new AssetReferenceGameObject("Cutscenes/Intro")));
            // The New Game and Continue buttons' objects are stored on the menu; Exit only gets
            // its click handler.
            menu.Set("newGame", Make.Button("New Game", mainMenu.transform, menu.NewGame).gameObject);
            menu.Set("_continue", Make.Button("Continue", mainMenu.transform, menu.Continue).gameObject);
            Make.Button("Exit", mainMenu.transform, menu.ExitGame);
            // The settings screen goes under the title canvas, its appliers under systems; the
            // Open Settings button shows it by turning its root on.
            var settings = SettingsScene.BuildScreen(canvas.transform);
            Make.Button("Open Settings", mainMenu.transform, () => settings.SetActive(true));
            SettingsScene.BuildAppliers(systems.transform);

            var reset = Make.UI("Delete Save", mainMenu.transform).Add<ResetProgress>(
                ("_deleteSaveTitle", Make.String("DeleteSave.Title")), ("_deleteSaveBody", Make.String("DeleteSave.Body")));
            // ResetProgress gets a plain Unity Button on its own object, and clicking it calls
            // DeleteSave.
            reset.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(reset.DeleteSave);

            // The system prompt, a root object of the title scene that stays for the whole game.
            var prompt = Make.UI("System Prompt");
            // Tuple elements are evaluated left to right, so each Make.Label runs before the Find
            // that looks up its TMP_Text by the same name.
            prompt.Add<SystemPrompt>(
                ("_titleLocalized", Make.Label("Prompt Title", prompt.transform)), ("_titleText", prompt.transform.Find("Prompt Title").GetComponent<TMP_Text>()),
                ("_bodyLocalized", Make.Label("Prompt Body", prompt.transform)), ("_bodyText", prompt.transform.Find("Prompt Body").GetComponent<TMP_Text>()),
                ("_primaryView", Option("Prompt Confirm", prompt.transform)), ("_secondaryView", Option("Prompt Back", prompt.transform)),
                ("_openSound", Content.PromptOpenSound), ("_confirmSound", Content.ConfirmSound));
        }

        // Scene 1's way back to the title: the shop's Main Menu button; and the developer's Unlock Everything button.
        public static void BuildGameMenu(Transform canvas)
        {
            // The feedback player is made as a sibling under the same canvas and handed to the
            // button component; the Unity Button added next calls its ReturnToMainMenu.
            var mainMenu = Make.UI("Main Menu Button", canvas).Add<ReturnToMainMenuButton>(("_feedbackPlayer", Make.UI("Main Menu Feedback", canvas).Add<MMF_Player>()));
            mainMenu.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(mainMenu.ReturnToMainMenu);
            var unlock = Make.UI("Unlock Everything", canvas).Add<UnlockEverything>();
            unlock.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(unlock.OnUnlockEverythingButtonPressed);
        }

        static PromptOptionView Option(string name, Transform parent)
        {
            var root = Make.UI(name, parent);
            // The view is made with new and filled by chained Set calls, each returning the view.
            // GetComponentInChildren finds the text of the label just made under root.
            return new PromptOptionView().Set("_root", root).Set("_labelLocalized", Make.Label(name + " Label", root.transform))
                .Set("_labelText", root.GetComponentInChildren<TMP_Text>());
        }

        // The intro cutscene: a feedback player that plays on start and, at its end, destroys itself.
        public static GameObject IntroCutscene()
        {
            var prefab = Make.Prefab("Intro Cutscene");
            var player = prefab.Add<CutscenePlayer>();
            player.AutoPlayOnStart = true;
            // The destroy feedback targets the prefab's own root and waits an initial delay of 3
            // before acting.
            player.FeedbacksList.Add(new MMF_Destroy { TargetGameObject = prefab, Timing = new MMFeedbackTiming { InitialDelay = 3f } });
            return prefab;
        }
    }
}
