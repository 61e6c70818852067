using System.Collections.Generic;
using System.Linq;
using AYellowpaper.SerializedCollections;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Scheme = JalteRio.ChefKnight.IO.InputListener.ControlScheme;
using Sound = JalteRio.ChefKnight.RisingInteractionSoundManager.SoundType;

namespace ChefKnight.Example
{
    // J17 and J18, audio, platform and input prompts: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        static void BuildAudio(GameObject systems)
        {
            // This takes the first mixer group matching the path; the indexing throws when none
            // matches.
            var musicGroup = Content.Mixer.FindMatchingGroups("Music")[0];
            var sfxGroup = Content.Mixer.FindMatchingGroups("SFX")[0];

            // The music: one looping source per kitchen track and one for the biome's combat track, crossfaded as runs start and end.
            var music = Make.Object("Background Music");
            music.Add<VolumeController>();
            var bgm = music.Add<BackgroundMusicController>(("_kitchenTracks", Content.KitchenTracks), ("_combatTracksByBiome", Content.CombatTracks), ("_musicAudioGroup", musicGroup));

            // The level select's start button: the run starts in the selected biome and the music crossfades to its combat track.
            // A gamepad finds it selected; its shoulders switch the biome tabs; the back input presses the Back button.
            var gameManager = systems.GetComponent<GameManager>();
            var levelSelect = gameManager.BiomeSelection.transform;
            var start = Make.Button("Start Run", levelSelect, gameManager.StartRound);
            // UnityEvent listeners run in the order they were added, so StartRound runs before the
            // music switches.
            start.onClick.AddListener(bgm.SwitchToCombatMusic);
            start.gameObject.Add<AutoSelectThisButton>();
            // Instance is looked up at click time, not while the scene is built.
            var back = Make.Button("Back", levelSelect, () => KitchenUIManager.Instance.TryClosingLevelSelectPanel());
            back.gameObject.Add<InvokeCancelButtonOnBackInput>(("_button", back));
            // Inactive children are searched too, so the tabs are found while the level select is
            // hidden.
            var tabs = levelSelect.GetComponentInChildren<ToggleGroup>(true);
            tabs.gameObject.Add<ToggleCollectionTabSwitch>(("_toggles", tabs.GetComponentsInChildren<Toggle>(true)));
            systems.Add<InputSystemUIInputModule>(("m_ActionsAsset", Content.UIActions));

            // Repeated kitchen interactions (throwing into the pot, sales, dishes, skills) rise in pitch.
            var rising = Make.Object("Rising Interaction Sounds", systems.transform);
            var controllers = new SerializedDictionary<Sound, RisingInteractionSoundController>();
            // Every SoundType value gets one child and one short clip, so the dictionary has a key
            // for each, and a new value gets its controller without changes here.
            foreach (Sound sound in System.Enum.GetValues(typeof(Sound)))
                controllers[sound] = Make.Object(sound.ToString(), rising.transform).Add<RisingInteractionSoundController>(
                    ("_audioClip", Make.Clip(sound.ToString(), 0.2f)), ("_audioGroup", sfxGroup));
            rising.Add<RisingInteractionSoundManager>(("SoundControllers", controllers));

            // The cursor, the FPS counter (debug tools only), the platform-gated entries and the input prompt of the HUD.
            systems.Add<CursorIconSwitcher>(("defaultCursor", new Texture2D(32, 32)), ("clickedCursor", new Texture2D(32, 32)));
            systems.Add<PlatformUserProbe>();
            var bar = Make.UI("Platform Bar", Canvas.transform);
            var fps = Make.Text("FPS Counter", bar.transform);
            fps.gameObject.Add<FpsCounter>(("_text", fps));
            fps.gameObject.Add<RequirePlatformCapability>(("_requires", RequirePlatformCapability.Capability.DebugTools));
            var version = Make.Text("Version", bar.transform);
            version.gameObject.Add<BindApplicationVersion>(("_text", version));
            var user = Make.Text("Account Name", bar.transform);
            user.gameObject.Add<BindPlatformUserName>(("_text", user), ("_maxCharacters", 12));
            Make.Button("Quit To Desktop", bar.transform, null).gameObject.Add<RequirePlatformCapability>(("_requires", RequirePlatformCapability.Capability.QuitToDesktop));
            Make.Button("Switch Account", bar.transform, null).gameObject.Add<RequirePlatform>(("_platform", PlatformCapabilities.Family.Console));

            var prompt = Make.UI("Interact Prompt", Canvas.transform);
            prompt.Add<InputIconSwitcher>(("_platformSpecificIcons", Content.InteractIcons), ("iconImage", prompt.Add<Image>()));
        }
    }

    public static partial class Content
    {
        public static AudioClip[] KitchenTracks { get; private set; }
        public static AudioClip[] CombatTracks { get; private set; }
        public static SerializedDictionary<Scheme, InputIconSwitcher.SpriteInfo> InteractIcons { get; private set; }
        public static InputActionAsset UIActions { get; private set; }
        public static UISoundCue PromptOpenSound { get; private set; }
        public static UISoundCue ConfirmSound { get; private set; }

        static void AudioContent()
        {
            KitchenTracks = new[] { Make.Clip("Kitchen Theme", 120f) };
            // Two minutes each, which is 5,292,000 samples per clip.
            CombatTracks = new[] { Make.Clip("Meadow Battle", 120f), Make.Clip("Caves Battle", 120f) };
            // The UI actions of the input module: the shoulders (or Tab) change tabs.
            UIActions = ScriptableObject.CreateInstance<InputActionAsset>();
            // One 1D axis: the left shoulder gives -1 and the right shoulder or Tab gives +1, so
            // Tab only steps one way.
            UIActions.AddActionMap("UI").AddAction("ChangeTab").AddCompositeBinding("1DAxis")
                .With("Negative", "<Gamepad>/leftShoulder").With("Positive", "<Gamepad>/rightShoulder").With("Positive", "<Keyboard>/tab");
            UIActions.Enable();
            PromptOpenSound = new UISoundCue().Set("_clip", Make.Clip("Prompt Open", 0.3f)).Set("_minPitch", 0.95f).Set("_maxPitch", 1.05f);
            ConfirmSound = new UISoundCue().Set("_clip", Make.Clip("Confirm", 0.2f)).Set("_minPitch", 0.95f).Set("_maxPitch", 1.05f);
            InteractIcons = new();
            // Only these three schemes get icons; any other scheme has no entry in the dictionary.
            foreach (var scheme in new[] { Scheme.KeyboardAndMouse, Scheme.XboxController, Scheme.PlaystationController })
                InteractIcons[scheme] = new InputIconSwitcher.SpriteInfo
                {
                    InteractionEnabled = Make.Sprite($"{scheme} Interact"), IsInteracting = Make.Sprite($"{scheme} Interacting"), InteractionBlocked = Make.Sprite($"{scheme} Blocked"),
                };
            // The thrown knife's sounds: thrown, hitting an enemy, hitting a wall.
            var sfx = Mixer.FindMatchingGroups("SFX")[0];
            Knife.gameObject.Add<ProjectileAudio>(("_projectile", Knife), ("_launchAudio", Make.Clip("Knife Throw", 0.2f)), ("_hitAudio", Make.Clip("Knife Hit", 0.2f)),
                ("_hitTerrainAudio", Make.Clip("Knife Thud", 0.2f)), ("_audioGroupLaunch", sfx), ("_audioGroupHit", sfx), ("_audioGroupHitTerrain", sfx));
            Strings("Controller Disconnected", "Controller disconnected", "Manette déconnectée", "Generic");
            Strings("Controller Disconnected Body", "Reconnect a controller to keep playing.", "Reconnectez une manette pour continuer.", "Generic");
            Strings("Ok", "OK", "OK", "Generic");
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        /// <summary>
        /// This holds the last clip and playback time seen per source and is kept across calls, so
        /// a sound still playing from an earlier Listen is not reported again.
        /// </summary>
        static readonly Dictionary<AudioSource, (AudioClip clip, float time)> s_Heard = new();

        // The music sources and their volumes, e.g. "Kitchen Theme 1.00, Meadow Battle 0.00".
        static string Music() => string.Join(", ", UI("Background Music").GetComponentsInChildren<AudioSource>()
            .Select(s => $"{(s.clip ? s.clip.name : "none")} {s.volume:0.00}{(s.isPlaying ? "" : " (stopped)")}"));

        // Runs frames and lists the sounds the sound manager started meanwhile (clip, volume, pitch).
        static List<string> Listen(int frames, int enough = int.MaxValue)
        {
            var heard = new List<string>();
            // The loop stops after the given frames or once enough sounds are listed; the default
            // leaves only the frame limit.
            for (int i = 0; i < frames && heard.Count < enough; i++)
            {
                Host.RunFrames(1);
                foreach (var source in MMSoundManager.Current.Sounds.Select(s => s.Source).Where(s => s && s.isPlaying))
                {
                    bool known = s_Heard.TryGetValue(source, out var last);
                    // A sound counts as new when its source is unseen, its clip changed, or its
                    // time went back, as on a restart or a loop of the same clip.
                    if (!known || last.clip != source.clip || source.time < last.time) heard.Add($"{source.clip.name} (volume {source.volume:0.00}, pitch {source.pitch:0.00})");
                    // This is updated every frame, so the next frame compares against this one.
                    s_Heard[source] = (source.clip, source.time);
                }
            }
            return heard;
        }

        /// <summary>
        /// Volume and pitch are dropped and each name is counted, so two entries named "Confirm"
        /// give "Confirm x2".
        /// </summary>
        static string Cues(List<string> heard) => heard.Count == 0 ? "none" : string.Join(", ", heard.Select(h => h.Split(" (")[0]).GroupBy(n => n).Select(g => $"{g.Key} x{g.Count()}"));

        public static void Audio()
        {
            // The music: the kitchen theme plays in the kitchen; the level select's start crossfades to the biome's battle music.
            Host.RunSeconds(1f);
            Report.Line($"music in the kitchen: {Music()}");
            StartRunFromLevelSelect(() => Report.Line($"crossfading: {Music()}"));
            Host.RunSeconds(1f);
            Report.Line($"run started: {Music()}");
            float listening = Time.time;
            // At most 2400 frames, 40 seconds at 60 fps, ending sooner after 8 sounds. The report
            // measures the real span with Time.time.
            var heard = Listen(60 * 40, enough: 8);
            Report.Line($"sound cues of {Time.time - listening:0}s of the run: {Cues(heard)}");
            EndRunBackToKitchen();
            Host.RunSeconds(1f);
            Report.Line($"back in the kitchen: {Music()}");

            // The platform: a desktop needs no sign-in; the bar shows what the platform allows.
            Report.Line($"platform {PlatformCapabilities.Current}: sign-in required {PlatformUser.RequiresSignIn}, signed in {PlatformUser.IsSignedIn}, profile '{PlatformUser.ProfileId}', save {SaveDataHandler.Instance.FullPath}");
            Report.Line($"platform bar: {string.Join(", ", new[] { "FPS Counter", "Version", "Account Name", "Quit To Desktop", "Switch Account" }.Select(n => $"{n} {(UI(n).activeSelf ? "shown" : "hidden")}"))}; version '{Text("Version")}', '{Text("FPS Counter").Replace("\n", " ")}'");

            // The input prompt follows the control scheme; losing the gamepad in use brings up the system prompt until one is back.
            WalkToStation(GameScene.LevelSelectStation);
            var icon = UI("Interact Prompt").GetComponent<Image>();
            Report.Line($"control scheme {InputListener.Instance.CurrentControlScheme}, interact icon '{icon.sprite.name}'");
            var gamepad = InputSystem.AddDevice<Gamepad>("Xbox Controller");
            // Moving the stick and then releasing it gives input from the new gamepad without
            // leaving the stick held.
            gamepad.leftStick.SetValue(new Vector2(0.5f, 0f));
            Host.RunFrames(3);
            gamepad.leftStick.SetValue(Vector2.zero);
            Host.RunFrames(3);
            Report.Line($"gamepad stick moved: control scheme {InputListener.Instance.CurrentControlScheme}, interact icon '{icon.sprite.name}'");
            InputSystem.RemoveDevice(gamepad);
            // The interpolation is evaluated left to right, so the prompt and the time scale are
            // read before Listen runs its two frames.
            Report.Line($"gamepad unplugged: system prompt open {SystemPrompt.IsOpen} '{Text("Prompt Title")}' / '{Text("Prompt Body")}' [{Text("Prompt Confirm Label")}], time scale {Time.timeScale}, sound {string.Join(", ", Listen(2))}");
            Keyboard.current.SetKey(Key.Enter, true);
            // Enter is held over two frames and then released; the sounds of both spans are
            // reported together.
            heard = Listen(2);
            Keyboard.current.SetKey(Key.Enter, false);
            Report.Line($"confirmed with no gamepad: system prompt open {SystemPrompt.IsOpen}, sounds {string.Join(", ", heard.Concat(Listen(2)))}");
            // This is a new device, not the removed one coming back.
            gamepad = InputSystem.AddDevice<Gamepad>("Xbox Controller");
            Press(gamepad.buttonSouth);
            Report.Line($"gamepad plugged back in and confirmed: system prompt open {SystemPrompt.IsOpen}, time scale {Time.timeScale}");

            // At the level select's station the gamepad's interact opens it on its start button; the shoulders switch the biome tab; the back button closes it.
            var biomes = GameManager.Instance.BiomeSelection;
            Press(gamepad.buttonSouth);
            Host.RunFrames(3);
            // Biome indices are printed starting from 1.
            Report.Line($"gamepad interact at the level select: open {KitchenUIManager.Instance.IsLevelSelectPanelActive}, selected '{UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name}', biome {biomes.SelectedBiome + 1}");
            Press(gamepad.rightShoulder);
            Report.Line($"right shoulder: biome {biomes.SelectedBiome + 1}");
            Press(gamepad.leftShoulder);
            Report.Line($"left shoulder: biome {biomes.SelectedBiome + 1}");
            Press(gamepad.buttonEast);
            Report.Line($"back button: level select open {KitchenUIManager.Instance.IsLevelSelectPanelActive}");
            Press(Key.Backspace);
            Report.Line($"keyboard used: control scheme {InputListener.Instance.CurrentControlScheme}, interact icon '{icon.sprite.name}'");
        }
    }
}
