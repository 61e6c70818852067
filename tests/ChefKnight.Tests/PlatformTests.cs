using System.IO;
using System.Threading;
using System.Linq;
using ChefKnight.Example;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class PlatformTests
    {
        static GameObject Find(string name) => System.Array.Find(Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None), t => t.name == name).gameObject;

        static void Press(ButtonControl button)
        {
            button.SetValue(1f);
            Host.RunFrames(2);
            button.SetValue(0f);
            Host.RunFrames(2);
        }

        // The console stand-in's sign-in, as the title gate asks for it: true once the delay has passed, unless the player backs out.
        static bool SignIn(bool backsOut)
        {
            var provider = new GameObject("Fake Console").AddComponent<FakeConsoleUserProvider>();
            Host.SetField(provider, "_playerBacksOut", backsOut);
            var signIn = PlatformUser.TrySignInAsync(InputSystem.AddDevice<Gamepad>(), CancellationToken.None).GetAwaiter();
            Host.RunUntil(() => signIn.IsCompleted, 60 * 5);
            return signIn.GetResult();
        }

        [Fact]
        public void DesktopNeedsNoSignInAndShowsDesktopEntries()
        {
            World.StartFirstRun();
            Assert.False(PlatformUser.RequiresSignIn);
            Assert.Equal(SaveDataHandler.DEFAULT_PROFILE, PlatformUser.ProfileId);
            Assert.True(Find("Quit To Desktop").activeSelf);
            Assert.False(Find("Switch Account").activeSelf);
            Assert.False(Find("Account Name").activeSelf);
            Assert.Equal("v" + Application.version, Find("Version").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void ConsoleUserGatesEntriesNamesTheBarAndOwnsTheSave()
        {
            World.Boot();
            Assert.True(SignIn(backsOut: false));
            Assert.Equal(PlatformCapabilities.Family.Console, PlatformCapabilities.Current);
            Program.NewGameToFirstRun();

            Assert.False(Find("Quit To Desktop").activeSelf);
            Assert.True(Find("Switch Account").activeSelf);
            Assert.Equal("ChefTester", Find("Account Name").GetComponent<TMP_Text>().text);
            Assert.Contains(Path.Combine("save", "fake-console-user"), SaveDataHandler.Instance.FullPath);
            Assert.True(File.Exists(SaveDataHandler.Instance.FullPath));
        }

        [Fact]
        public void BackingOutOfSignInKeepsTheSaveClosed()
        {
            World.Boot();
            Assert.False(SignIn(backsOut: true));
            Assert.False(PlatformUser.IsSignedIn);
            SaveDataHandler.Instance.Save();
            Assert.False(File.Exists(SaveDataHandler.Instance.FullPath));
        }

        [Fact]
        public void DisconnectPromptShowsWhenTheGamepadInUseIsLostUntilOneReturns()
        {
            World.StartFirstRun();
            var gamepad = InputSystem.AddDevice<Gamepad>();
            Press(gamepad.buttonSouth);
            Assert.Equal(InputListener.ControlScheme.XboxController, InputListener.Instance.CurrentControlScheme);

            InputSystem.RemoveDevice(gamepad);
            Host.RunFrames(2);
            Assert.True(SystemPrompt.IsOpen);
            Assert.Equal("Controller disconnected", Find("Prompt Title").GetComponent<TMP_Text>().text);
            Assert.Equal(0f, Time.timeScale);
            var openSound = MMSoundManager.Current.Sounds.Select(s => s.Source).Single(s => s.isPlaying && s.clip.name == "Prompt Open");
            Assert.InRange(openSound.pitch, 0.95f, 1.05f);

            // Confirming with no gamepad back raises the prompt again.
            Press(Keyboard.current[Key.Enter]);
            Assert.True(SystemPrompt.IsOpen);

            gamepad = InputSystem.AddDevice<Gamepad>();
            Press(gamepad.buttonSouth);
            Assert.False(SystemPrompt.IsOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void InputIconsFollowTheControlScheme()
        {
            World.StartFirstRun();
            var icon = Find("Interact Prompt").GetComponent<Image>();
            Assert.Equal("KeyboardAndMouse Interact", icon.sprite.name);

            Press(InputSystem.AddDevice<Gamepad>("DualSense Wireless Controller").buttonSouth);
            Assert.Equal("PlaystationController Interact", icon.sprite.name);

            Press(Keyboard.current[Key.E]);
            Assert.Equal("KeyboardAndMouse Interact", icon.sprite.name);
        }
    }
}
