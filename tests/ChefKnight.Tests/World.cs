using System.IO;
using System.Reflection;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using UnityEngine;

namespace ChefKnight.Tests
{
    // A fresh engine world and a fresh save folder for each test; the game started as the example host starts it.
    static class World
    {
        public static void Reset()
        {
            Host.Reset();
            // The game's statics last the whole play session; a new world starts with no disconnect prompt up.
            typeof(JalteRio.ChefKnight.UI.ControllerDisconnectPrompt).GetField("_showing", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            Random.InitState(1);
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ChefKnightTests", Path.GetRandomFileName());
        }

        // Boots to the title screen.
        public static void Boot()
        {
            Reset();
            Report.Write = _ => { };
            Program.Boot();
            Host.RunFrames(10);
        }

        // Title screen, New game, the intro, and the first run's first room.
        public static RunManager StartFirstRun()
        {
            Boot();
            Program.NewGameToFirstRun();
            return RunManager.Instance;
        }
    }
}
