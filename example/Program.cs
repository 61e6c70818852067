using System;
using System.IO;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ChefKnight.Example
{
    // The host: does what Unity does for the game (boot, scenes, frames, input) and prints what the game did.
    // First start: New game, the intro, the first run played through, then the kitchen. Later starts: Continue into the kitchen.
    public static class Program
    {
        public static void Main(string[] args)
        {
            Application.persistentDataPath = args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChefKnight");
            Report.Line($"save folder {Application.persistentDataPath}");
            UnityEngine.Random.InitState(1);
            Boot();
            Host.RunFrames(10);

            bool canContinue = GameObject.Find("Continue") != null;
            Report.Line($"title screen: New Game, {(canContinue ? "Continue, " : "")}Exit");
            if (canContinue) ContinueToKitchen();
            else
            {
                Play.Settings();
                NewGameToFirstRun();
                Play.Player();
                Play.Enemies();
                Play.Loot();
                Play.Run();
                Play.Kitchen();
                Play.Skills();
                Play.Tasks();
                Play.Audio();
            }
            Quit();
        }

        // Closing the window: Unity sends OnApplicationQuit, and the game saves.
        public static void Quit()
        {
            Report.Line("closing the game");
            Application.Quit();
            Report.Line($"saved: {SaveDataHandler.Instance.data.amountOfAttempts} attempt(s), {SaveDataHandler.Instance.data.totalPlayTime:0}s played");
        }

        public static void Boot()
        {
            Host.RegisterScene(0, "Title", TitleScene.Build);
            Host.RegisterScene(1, "Game", GameScene.Build);
            Report.Hook();
            Host.Boot(typeof(GameManager).Assembly);
        }

        public static void Click(string name) => Click(GameObject.Find(name).GetComponent<Selectable>());

        // A pointer click, as the UI input module sends it: the press selects what it hits, the click presses a button or flips a toggle.
        public static void Click(Selectable target)
        {
            Report.Line($"click '{target.name}'");
            if (!target.isActiveAndEnabled || !target.IsInteractable()) return;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(target.gameObject, new PointerEventData(EventSystem.current));
            if (target is Button button) button.onClick.Invoke();
            else if (target is Toggle toggle) toggle.isOn = !toggle.isOn;
        }

        public static void NewGameToFirstRun()
        {
            Click("New Game");
            if (Host.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<JalteRio.ChefKnight.Visuals.CutscenePlayer>(), 60 * 10)) Report.Line("intro cutscene playing");
            Host.RunUntil(() => RunManager.HasInstance && RunManager.Instance.RoundInProgress, 60 * 30);
            Host.RunSeconds(2f);
            Report.Line($"attempt {SaveDataHandler.Instance.data.amountOfAttempts}, save file {(File.Exists(SaveDataHandler.Instance.FullPath) ? "written" : "missing")}");
        }

        public static void ContinueToKitchen()
        {
            Click("Continue");
            Report.Line($"save loaded: {SaveDataHandler.Instance.data.amountOfAttempts} attempt(s), {SaveDataHandler.Instance.data.totalPlayTime:0}s played");
            Host.RunUntil(() => GameScene.Kitchen && GameScene.Kitchen.activeInHierarchy, 60 * 30);

            // The chef walks (D held) to the upgrade table and opens the skill tree; a gamepad's right stick zooms it; the interact key closes it.
            bool arrived = Play.WalkToStation(GameScene.UpgradeTable);
            Play.Interact();
            Report.Line($"kitchen open: {GameScene.Kitchen.activeInHierarchy}; chef at the upgrade table: {arrived} (x {GameScene.Chef.transform.position.x:0.0}); skill tree open: {GameScene.UpgradeScreen.activeSelf}");
            var stick = InputSystem.AddDevice<Gamepad>().rightStick;
            stick.SetValue(Vector2.up);
            Host.RunSeconds(0.5f);
            stick.SetValue(Vector2.zero);
            Host.RunFrames(2);
            float zoom = GameScene.SkillTreeView.transform.localScale.x;
            Play.Interact();
            Report.Line($"gamepad right stick held up for 0.5s: tree zoom {zoom:0.00}; interact key: skill tree open {GameScene.UpgradeScreen.activeSelf}");
        }
    }
}
