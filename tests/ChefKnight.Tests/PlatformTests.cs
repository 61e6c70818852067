/*
 * xUnit tests of the platform layer: desktop play needs no sign-in and shows desktop menu entries,
 * while the fake console provider requires one, names the account in the bar and puts the save
 * under the user's folder. SignIn builds that provider and polls PlatformUser's sign-in task frame
 * by frame. The remaining tests check the prompt shown when the gamepad in use is lost, and that
 * input icons follow the control scheme last used.
 */
using System.IO;
using System.Threading;
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class PlatformTests
    {
        // The console stand-in's sign-in, as the title gate asks for it: true once the delay has passed, unless the player backs out.
        static bool SignIn(bool backsOut)
        {
            // The fake provider is created before the sign-in call.
            var provider = new GameObject("Fake Console").AddComponent<FakeConsoleUserProvider>();
            // Sets the private field through Host's reflection helper.
            Host.SetField(provider, "_playerBacksOut", backsOut);
            // The task is polled through its awaiter rather than awaited, because frames have to
            // advance through Host for the delay to pass.
            var signIn = PlatformUser.TrySignInAsync(InputSystem.AddDevice<Gamepad>(), CancellationToken.None).GetAwaiter();
            // Up to 300 frames for the sign-in to finish.
            Assert.True(Host.RunUntil(() => signIn.IsCompleted, 60 * 5));
            return signIn.GetResult();
        }

        [Fact]
        public void DesktopNeedsNoSignInAndShowsDesktopEntries()
        {
            World.StartFirstRun();
            Assert.False(PlatformUser.RequiresSignIn);
            // Without sign-in the default profile is used.
            Assert.Equal(SaveDataHandler.DEFAULT_PROFILE, PlatformUser.ProfileId);
            Assert.True(Play.UI("Quit To Desktop").activeSelf);
            Assert.False(Play.UI("Switch Account").activeSelf);
            Assert.False(Play.UI("Account Name").activeSelf);
            Assert.Equal("v" + Application.version, Play.Text("Version"));
        }

        [Fact]
        public void ConsoleUserGatesEntriesNamesTheBarAndOwnsTheSave()
        {
            World.Boot();
            Assert.True(SignIn(backsOut: false));
            Assert.Equal(PlatformCapabilities.Family.Console, PlatformCapabilities.Current);
            // Only after a successful sign-in does the new game reach the first run.
            Program.NewGameToFirstRun();

            Assert.False(Play.UI("Quit To Desktop").activeSelf);
            Assert.True(Play.UI("Switch Account").activeSelf);
            Assert.Equal("ChefTester", Play.Text("Account Name"));
            // The save path includes the signed-in user's folder.
            Assert.Contains(Path.Combine("save", "fake-console-user"), SaveDataHandler.Instance.FullPath);
            Assert.True(File.Exists(SaveDataHandler.Instance.FullPath));
        }

        [Fact]
        public void BackingOutOfSignInKeepsTheSaveClosed()
        {
            World.Boot();
            Assert.False(SignIn(backsOut: true));
            Assert.False(PlatformUser.IsSignedIn);
            // A save is attempted, but with no signed-in user no file is written.
            SaveDataHandler.Instance.Save();
            Assert.False(File.Exists(SaveDataHandler.Instance.FullPath));
        }

        [Fact]
        public void DisconnectPromptShowsWhenTheGamepadInUseIsLostUntilOneReturns()
        {
            World.StartFirstRun();
            var gamepad = InputSystem.AddDevice<Gamepad>();
            // Pressing a gamepad button makes it the device in use, which switches the scheme.
            Play.Press(gamepad.buttonSouth);
            Assert.Equal(InputListener.ControlScheme.XboxController, InputListener.Instance.CurrentControlScheme);

            InputSystem.RemoveDevice(gamepad);
            Host.RunFrames(2);
            Assert.True(SystemPrompt.IsOpen);
            Assert.Equal("Controller disconnected", Play.Text("Prompt Title"));
            // The prompt pauses the game by setting the time scale to 0.
            Assert.Equal(0f, Time.timeScale);
            // Exactly one playing sound must be the prompt's opening clip; its pitch stays within
            // 5 percent of 1.
            var openSound = MMSoundManager.Current.Sounds.Select(s => s.Source).Single(s => s.isPlaying && s.clip.name == "Prompt Open");
            Assert.InRange(openSound.pitch, 0.95f, 1.05f);

            // Confirming with no gamepad back raises the prompt again.
            Play.Press(Key.Enter);
            Assert.True(SystemPrompt.IsOpen);

            gamepad = InputSystem.AddDevice<Gamepad>();
            // A new gamepad's button press closes the prompt and restores the time scale.
            Play.Press(gamepad.buttonSouth);
            Assert.False(SystemPrompt.IsOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void InputIconsFollowTheControlScheme()
        {
            World.StartFirstRun();
            var icon = Play.UI("Interact Prompt").GetComponent<Image>();
            Assert.Equal("KeyboardAndMouse Interact", icon.sprite.name);

            // The DualSense layout name selects the PlayStation icons.
            Play.Press(InputSystem.AddDevice<Gamepad>("DualSense Wireless Controller").buttonSouth);
            Assert.Equal("PlaystationController Interact", icon.sprite.name);

            // A key press switches back to the keyboard icons.
            Play.Press(Key.E);
            Assert.Equal("KeyboardAndMouse Interact", icon.sprite.name);
        }
    }
}
