using System;
using System.IO;
using System.Reflection;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using UnityEngine;
using Xunit;

namespace ChefKnight.Tests
{
    // A fresh engine world and a fresh save folder for each test; the game started as the example host starts it.
    static class World
    {
        public static void Reset()
        {
            Host.Reset();
            // The game's statics last the whole play session; a new world starts with no disconnect prompt up and no station in use.
            typeof(JalteRio.ChefKnight.UI.ControllerDisconnectPrompt).GetField("_showing", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            InteractionModule.CurrentInteractions = 0;
            // A fixed seed so UnityEngine.Random gives the same rolls in every test.
            UnityEngine.Random.InitState(1);
            // A new random folder under the temp path, so no test reads another's save.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ChefKnightTests", Path.GetRandomFileName());
        }

        // Boots to the title screen, on what the save folder holds.
        public static void Start(Action boot = null)
        {
            // Report output is dropped during tests.
            Report.Write = _ => { };
            (boot ?? Program.Boot)();
            Host.RunFrames(10);
        }

        public static void Boot()
        {
            Reset();
            Start();
        }

        // A later start of the game on the same save folder.
        public static void Restart(Action boot = null)
        {
            // Reset picks a new save folder; the old one is kept here and put back so the start
            // reads the earlier save.
            string folder = Application.persistentDataPath;
            Reset();
            Application.persistentDataPath = folder;
            Start(boot);
        }

        // Title screen, New game, the intro, and the first run's first room.
        public static RunManager StartFirstRun()
        {
            Boot();
            Program.NewGameToFirstRun();
            Assert.True(RunManager.Instance.RoundInProgress);
            return RunManager.Instance;
        }

        // The first run ended from the pause menu, and the death screen's way back to the kitchen.
        public static void OpenKitchen()
        {
            StartFirstRun();
            Play.EndRunBackToKitchen();
            Assert.True(GameScene.Kitchen.activeInHierarchy && !PlayerManager.HasInstance);
        }
    }
}
