/*
 * Walks the title screen flows through simulated clicks and input: a new game plays the intro into
 * the first run; with a save, Continue opens the kitchen, while New Game and Delete Save ask for
 * confirmation and remove the file; on a console a gate waits for a gamepad sign-in and moves the
 * save into the user's folder; a text box reopened by its own confirm stays up; cancelled
 * transitions still restore input and load the scene; and the pause menu blocks the chef. Scene is
 * the build index, 0 for the title and 1 for the game.
 */
using System.IO;
using System.Threading;
using ChefKnight.Example;
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.ChefKnight.Visuals;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace ChefKnight.Tests
{
    public class StartTests
    {
        /// <summary>
        /// GameObject.Find returns only active objects, so a hidden button counts as not shown.
        /// </summary>
        static bool Shown(string name) => GameObject.Find(name) != null;
        static int Scene => SceneManager.GetActiveScene().buildIndex;
        static SaveDataHandler Save => SaveDataHandler.Instance;

        // A later start on a console: the developer's fake console user is in the title scene.
        static void BootOnAConsole()
        {
            // The usual title scene plus a Console User object carrying the fake provider, which
            // brings up the sign-in gate.
            Host.RegisterScene(0, "Title", () => { TitleScene.Build(); Make.Object("Console User").Add<FakeConsoleUserProvider>(); });
            Host.RegisterScene(1, "Game", GameScene.Build);
            Host.Boot(typeof(GameManager).Assembly);
        }

        [Fact]
        public void NewGameWithoutSavePlaysTheIntroIntoTheFirstRun()
        {
            World.Boot();
            Assert.True(Shown("New Game"));
            Assert.False(Shown("Continue"));
            Assert.False(Shown("Delete Save"));

            Program.Click("New Game");
            // The intro cutscene plays in the title scene with the main menu hidden, before the
            // game scene loads.
            Assert.True(Host.RunUntil(() => Object.FindFirstObjectByType<CutscenePlayer>(), 300));
            Assert.Equal(0, Scene);
            Assert.False(Shown("Main Menu"));
            Assert.True(Host.RunUntil(() => RunManager.HasInstance && RunManager.Instance.RoundInProgress, 1800));

            Assert.Equal(1, Scene);
            Assert.False(Object.FindFirstObjectByType<CutscenePlayer>());
            // The first run starts outside the kitchen and has already written a save with one
            // attempt; the fade is off 1.5 s later.
            Assert.False(GameScene.Kitchen.activeSelf);
            Assert.Equal(1, Save.data.amountOfAttempts);
            Assert.True(File.Exists(Save.FullPath));
            Host.RunSeconds(1.5f);
            Assert.False(Content.Transition.FadeFeature.isActive);
        }

        [Fact]
        public void WithASaveContinueOpensTheKitchenAndNewGameResetsAfterConfirming()
        {
            World.StartFirstRun();
            // Quit then Restart stand for a later launch that finds the save on disk.
            Program.Quit();
            World.Restart();
            Assert.True(Shown("Continue"));
            Assert.True(Shown("Delete Save"));

            Program.ContinueToKitchen();
            Assert.Equal(1, Scene);
            Assert.True(GameScene.Kitchen.activeInHierarchy);
            Assert.False(RunManager.Instance.RoundInProgress);
            Assert.Equal(1, Save.data.amountOfAttempts);
            // With no run since Continue, the keyboard walks the chef into a station's reach and uses it (then closes it again).
            Assert.True(Play.WalkToStation(GameScene.RecipeBookStation));
            Play.Interact();
            Assert.True(RecipeSelector.Instance.IsOpen);
            Play.Interact();

            Program.Click("Main Menu Button");
            Assert.True(Host.RunUntil(() => Scene == 0 && Shown("New Game"), 600));
            Program.Click("New Game");
            Assert.True(Shown("Text Box"));
            Assert.Equal("Start a new game?", Play.Text("Text Box Title"));
            // Without a Confirm nothing happens: 2 s later the title scene and the save file are
            // both still there.
            Host.RunSeconds(2f);
            Assert.Equal(0, Scene);
            Assert.True(File.Exists(Save.FullPath));

            Program.Click("Confirm");
            // Confirm deletes the file and resets the attempts to 0 at once; starting the new run
            // counts an attempt again.
            Assert.False(File.Exists(Save.FullPath));
            Assert.Equal(0, Save.data.amountOfAttempts);
            Assert.True(Host.RunUntil(() => Scene == 1 && RunManager.Instance.RoundInProgress, 1800));
            Assert.Equal(1, Save.data.amountOfAttempts);

            Program.Click("Main Menu Button");
            Assert.True(Host.RunUntil(() => Scene == 0 && Shown("Exit"), 600));
            // The new run has written a fresh save, so Delete Save is offered again.
            Assert.True(File.Exists(Save.FullPath));
            Program.Click("Delete Save");
            Assert.Equal("Delete save?", Play.Text("Text Box Title"));
            Program.Click("Confirm");
            Assert.False(File.Exists(Save.FullPath));
            Assert.False(Shown("Delete Save"));
            Program.Click("Exit");
            Assert.True(Application.quitRequested);
        }

        [Fact]
        public void OnAConsoleTheGateWaitsForAGamepadSignInThenMovesTheLegacySave()
        {
            World.StartFirstRun();
            Program.Quit();
            // The path before any sign-in; after sign-in the save must live under the user's
            // folder and this file must be gone.
            string legacy = Save.FullPath;
            World.Restart(BootOnAConsole);
            Assert.True(Shown("Sign-in Gate"));
            Assert.False(Shown("New Game"));

            // Two seconds of Enter on the keyboard signs no one in; only the gamepad's south
            // button passes the gate.
            Play.Press(Key.Enter, 2f);
            Assert.False(PlatformUser.IsSignedIn);
            Assert.True(Shown("Sign-in Gate"));

            Play.Press(InputSystem.AddDevice<Gamepad>().buttonSouth);
            Assert.True(Host.RunUntil(() => Shown("New Game"), 300));
            Assert.True(PlatformUser.IsSignedIn);
            Assert.False(Shown("Sign-in Gate"));
            Assert.True(Shown("Continue"));

            Program.ContinueToKitchen();
            Assert.True(GameScene.Kitchen.activeInHierarchy);
            Assert.Equal(1, Save.data.amountOfAttempts);
            Assert.Contains("fake-console-user", Save.FullPath);
            Assert.True(File.Exists(Save.FullPath));
            Assert.False(File.Exists(legacy));
        }

        [Fact]
        public void AConfirmThatOpensTheTextBoxAgainShowsItsFollowUp()
        {
            World.Boot();
            var box = TextBox.Instance;
            // The confirm callback shows a new box, which must stay open with the follow-up, so
            // closing after Confirm must not hide what the callback opened.
            box.Show(Make.String("DeleteSave.Title"), Make.String("DeleteSave.Body"), () => box.Show(Make.String("StartGame.Title"), Make.String("StartGame.Body"), null));
            Program.Click("Confirm");
            Assert.True(Shown("Text Box"));
            Assert.Equal("Start a new game?", Play.Text("Text Box Title"));
        }

        [Fact]
        public void ACanceledTransitionGivesTheInputBackClearsTheScreenAndStillLoadsTheScene()
        {
            World.StartFirstRun();
            Program.Quit();
            World.Restart();
            var transition = ScreenTransition.Instance;
            var cancel = new CancellationTokenSource();
            // Empty object lists with a 1 s fade, cancelled halfway; Forget runs the UniTask
            // without awaiting it.
            transition.ChangeActiveGameObjects(new GameObject[0], new GameObject[0], 1f, cancel.Token).Forget();
            Host.RunSeconds(0.5f);
            cancel.Cancel();
            Host.RunFrames(2);
            // Cancelling halfway must still enable input again and clear the fade.
            Assert.True(InputListener.Instance.enabled);
            Assert.False(transition.FadeFeature.isActive);

            // Continue's move to the game scene, canceled while fading in.
            Assert.True(Save.TryLoad());
            cancel = new CancellationTokenSource();
            transition.MoveScene(1, 1f, cancel.Token).Forget();
            Host.RunSeconds(0.5f);
            cancel.Cancel();
            // Even cancelled, the move loads scene 1, and with the save loaded above the kitchen
            // comes up active.
            Assert.True(Host.RunUntil(() => Scene == 1 && GameScene.Kitchen && GameScene.Kitchen.activeInHierarchy, 600));
            Assert.True(InputListener.Instance.enabled);
            Assert.False(transition.FadeFeature.isActive);
        }

        [Fact]
        public void InTheKitchenThePauseMenuHoldsTheChefsInputUntilItCloses()
        {
            World.OpenKitchen();
            int stirs = 0;
            // Counts stirring side switches at the pot.
            GameScene.Pot.GetComponent<StirringManager>().OnSideSwitched += () => stirs++;
            Assert.True(Play.WalkToStation(GameScene.PotStation));
            Play.Press(Key.Escape);
            Assert.True(PauseMenu.Instance.IsOpen);
            // While paused, a right-button hold must not stir; after closing, the same hold stirs
            // once.
            Play.Press(Mouse.current.rightButton, 0.3f);
            Assert.Equal(0, stirs);

            Play.Press(Key.Escape);
            Assert.False(PauseMenu.Instance.IsOpen);
            Play.Press(Mouse.current.rightButton, 0.3f);
            Assert.Equal(1, stirs);
        }
    }
}
