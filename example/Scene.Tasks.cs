/*
 * Builds the task feature of the example game scene in code and then plays it through.
 * TasksContent registers the task strings and creates the two task definitions, the task list, the
 * tutorial asset and the floating recipe-unlock text. BuildTasks reads these through Content's
 * properties, so TasksContent has to run first or the controller, the tutorial loader and the
 * spawner are given null. BuildTasks puts the HUD widget, the popup and the death-screen line
 * under Canvas and hands all three views to one TaskFlowController on the systems object. It keeps
 * every feedback player under a single "Popup Feedbacks" object. Play.Tasks then drives the scene
 * with clicks, key presses and frame runs, finds objects by the names given here and writes each
 * step with Report.Line.
 */
using System.Linq;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using JalteRio.Utils;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ChefKnight.Example
{
    // J16, tasks, tutorials and popups: scene objects, assets and prefabs.
    public static partial class GameScene
    {
        /// <summary>
        /// UI pieces go under the shared Canvas and everything else under systems. The HUD, popup
        /// and death-screen views are made before the controller so that all three can be handed to
        /// it in one call.
        /// </summary>
        static void BuildTasks(GameObject systems)
        {
            var canvas = Canvas.transform;
            // One parent for every feedback player made by Feedback below, so they sit together
            // under systems rather than on the UI objects that use them.
            var feedbacks = Make.Object("Popup Feedbacks", systems.transform);
            // Each call makes a named child of that parent with a new MMF_Player; only the
            // new-recipe player gets a feedback added in this file.
            MMF_Player Feedback(string name) => Make.Object(name, feedbacks.transform).Add<MMF_Player>();

            // The task widget of the HUD: objective, progress, icon, bar and reward; it hides itself while there is no task.
            var hud = Make.UI("Task HUD", canvas);
            // The field names are passed as strings, so renaming a field of TaskHUDView is not
            // caught by the compiler. _rewardIcon and _rewardText are bare UI objects, not Image
            // or text components.
            var hudView = hud.Add<TaskHUDView>(
                ("_descriptionText", Make.Label("Task Objective", hud.transform)), ("_progressText", Make.Text("Task Progress", hud.transform)),
                ("_icon", Make.UI("Task Icon", hud.transform).Add<Image>()), ("_defaultIcon", Make.Sprite("Task")),
                ("_slider", Make.UI("Task Bar", hud.transform).Add<Slider>()), ("_rewardIcon", Make.UI("Task Reward Icon", hud.transform)),
                ("_rewardText", Make.UI("Task Reward Text", hud.transform)), ("_appearFeedback", Feedback("Task HUD Appear")));

            // The task popup: new task, task complete and recipe unlocked; its panel is shown only while it has something to say.
            var popup = Make.UI("Task Popup", canvas);
            // The panel starts inactive, which keeps the popup hidden until PopupView turns it on.
            // Play.Tasks detects the popup by waiting for this panel's activeInHierarchy.
            var root = Make.UI("Task Popup Panel", popup.transform, active: false);
            var taskParent = Make.UI("Popup Task", root.transform);
            var recipeParent = Make.UI("Popup Recipe Unlocked", root.transform);
            // The recipe icon is a SpriteRenderer on a plain object inside the UI. The same
            // renderer goes both to the view as _recipeIcon and to the new-recipe feedback, so
            // that feedback acts on whatever sprite the view shows.
            var recipeIcon = Make.Object("Popup Recipe Sprite", recipeParent.transform).Add<SpriteRenderer>();
            var newRecipe = Feedback("Popup New Recipe");
            // The feedback is given a duration of 1.5 on the icon's renderer.
            newRecipe.FeedbacksList.Add(new MMF_SpriteRenderer { BoundSpriteRenderer = recipeIcon, FeedbackDuration = 1.5f });
            // No click handler is attached here. The button is passed to PopupView as _okButton,
            // and Play.Tasks clicks it by its name.
            var ok = Make.Button("Task Popup OK", root.transform, null);
            // The four Make.String keys (Task.New, Task.Accept, Task.Complete, Task.Ok) must match
            // keys registered in the UI table by TasksContent.
            var popupView = popup.Add<PopupView>(
                ("_root", root), ("_taskParent", taskParent), ("_objectiveIcon", Make.UI("Objective Icon", taskParent.transform).Add<Image>()),
                ("_titleText", Make.Label("Popup Title", taskParent.transform)), ("_objectiveText", Make.Label("Popup Objective", taskParent.transform)),
                ("_newTaskParent", Make.UI("Popup New Task", taskParent.transform)), ("_newTaskCurrencyRewardParent", Make.UI("New Task Reward", taskParent.transform)),
                ("_newTaskString", Make.String("Task.New")), ("_acceptString", Make.String("Task.Accept")),
                ("_taskCompleteCurrencyRewardParent", Make.UI("Task Complete Reward", taskParent.transform)),
                ("_taskCompleteString", Make.String("Task.Complete")), ("_okText", Make.String("Task.Ok")),
                ("_recipeUnlockedParent", recipeParent), ("_recipeIconParent", Make.UI("Popup Recipe Icon", recipeParent.transform).transform),
                ("_recipeTextParent", Make.UI("Popup Recipe Text", recipeParent.transform).transform),
                ("_recipeIcon", recipeIcon), ("_recipeName", Make.Label("Popup Recipe Name", recipeParent.transform)),
                ("_okButton", ok), ("_okButtonText", Make.Label("Task Popup OK Label", ok.transform)),
                ("_mmfOnAppear", Feedback("Popup Appear")), ("_mmfOnDisappear", Feedback("Popup Disappear")),
                ("_mmfOnNewRecipe", newRecipe), ("_mmfOnTaskCompleteJingle", Feedback("Task Complete Jingle")),
                ("_mmfOnNewTaskJingle", Feedback("New Task Jingle")));

            // The death screen's line on the task: the round's progress filled in once the screen shows.
            var deathScreen = canvas.Find("Death Screen");
            // canvas.Find returns null when no child named Death Screen exists yet, so the death
            // screen must already be built under the canvas when this runs.
            var deathTask = Make.UI("Death Screen Task", deathScreen);
            // The slider is added to the task line's own object rather than to a child;
            // _timeToFill 1 and _animationDelay 0.5 are passed as they stand.
            var deathTaskView = deathTask.Add<DeathScreenTaskView>(("_taskText", Make.Text("Death Screen Task Text", deathTask.transform)),
                ("_taskTargetIcon", Make.UI("Death Screen Task Icon", deathTask.transform).Add<Image>()), ("_slider", deathTask.Add<Slider>()),
                ("_timeToFill", 1f), ("_animationDelay", 0.5f));

            // Play reaches this controller through TaskFlowController.Instance.
            // _appearAfterAttemptNumber 2 fits the play's note that the first task comes after the
            // second attempt, and the gem is the resource Play.Gems reads back.
            systems.Add<TaskFlowController>(("_taskList", Content.Tasks), ("_appearAfterAttemptNumber", 2), ("_rewardResource", Content.Gem),
                ("_hudView", hudView), ("_popupView", popupView), ("_deathScreenTaskView", deathTaskView));

            // The tutorial windows' place; the task widget asks for its tutorial the first time it shows.
            Make.UI("Popups", canvas).Add<PopupManager>(("_fade", Make.UI("Popup Fade", canvas).Add<Image>()));
            // The loader sits on the HUD object itself. Play.Tasks finds the window it opens
            // through PopupManager.Instance.Active, the manager created on the line above.
            hud.Add<TryLoadTutorial>(("_tutorial", Content.TasksTutorial));

            // "New recipe!" over the player when a recipe scroll or chest unlocks one.
            Make.Object("Recipe Unlock Texts", systems.transform).Add<RecipeUnlockTextSpawner>(("_prefab", Content.RecipeUnlockText));
        }
    }

    public static partial class Content
    {
        /// <summary>
        /// These properties are set only in TasksContent and stay null until it has run.
        /// </summary>
        public static TaskDefinition KillTask { get; private set; }
        public static TaskDefinition GatherTask { get; private set; }
        public static TaskList Tasks { get; private set; }
        public static TutorialData TasksTutorial { get; private set; }
        public static RecipeUnlockFloatingText RecipeUnlockText { get; private set; }

        /// <summary>
        /// Registers the strings first, then builds the task assets, the tutorial window prefab
        /// with its data, and the floating-text prefab with its animation.
        /// </summary>
        static void TasksContent()
        {
            // Each tuple is (table, key, English, French), but Strings takes the table last, so
            // the argument order differs from the tuple's.
            foreach (var (table, key, english, french) in new[]
            {
                ("Tasks", "TaskObjective.KillEnemies", "Defeat {value} enemies", "Vaincre {value} ennemis"),
                ("Tasks", "TaskObjective.GainResources", "Gather {value} resources", "Récolter {value} ressources"),
                ("UI", "Task.New", "New task", "Nouvelle tâche"), ("UI", "Task.Accept", "Accept", "Accepter"),
                ("UI", "Task.Complete", "Task complete", "Tâche accomplie"), ("UI", "Task.Ok", "Claim", "Réclamer"),
                ("UI", "Tutorial.Tasks", "Finish tasks to earn gems", "Accomplissez des tâches pour gagner des gemmes"),
            })
                Strings(key, english, french, table);

            // The kill task pairs StatKind.TotalEnemiesKilled with a target of 3, and the gather
            // task pairs TotalResourcesGathered with 10; both targets are written as ulong
            // literals.
            KillTask = Define<TaskDefinition>("Task.KillEnemies", t => t.Set("_stat", StatKind.TotalEnemiesKilled).Set("_target", 3UL));
            GatherTask = Define<TaskDefinition>("Task.GainResources", t => t.Set("_stat", StatKind.TotalResourcesGathered).Set("_target", 10UL));
            // KillTask is first in the list and GatherTask second.
            Tasks = Host.CreateAsset<TaskList>("Tasks", l => l.Set("_tasks", new[] { KillTask, GatherTask }));

            // The tutorial window is a prefab whose text object carries a LocalizeStringEvent.
            // Play.Tasks reads its localized string back through the window's View.Description.
            var window = Make.Prefab("Tasks Tutorial Window", typeof(RectTransform));
            var description = Make.Text("Tutorial Text", window.transform).gameObject.Add<LocalizeStringEvent>();
            var tutorialWindow = window.Add<TutorialWindow>(("_descriptionText", description));
            // The TutorialData asset ties the Tutorial.Tasks string to the window component. The
            // same asset is the key Play.Tasks passes to GetSeenTutorial.
            TasksTutorial = Host.CreateAsset<TutorialData>("TasksTutorial", t => t.Set("_description", Make.String("Tutorial.Tasks")).Set("_window", tutorialWindow));

            var text = Make.Prefab("Recipe Unlock Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            // Both ends of the movement range have x = 0, so the text has no horizontal movement;
            // it scales to at most 1.2 over a duration of 1.
            var animation = Host.CreateAsset<FloatingNumberAnimationConfig>("RecipeUnlockAnimation", a => a.Set("_animation",
                new FloatingNumberAnimationConfig.Animation { movement = new MinMax2(new Vector2(0f, 0.5f), new Vector2(0f, 1f)), maximumScale = 1.2f, duration = 1f }));
            // The text component comes from the prefab made just above, which was created with a
            // TextMeshProUGUI for this lookup to find.
            RecipeUnlockText = text.Add<RecipeUnlockFloatingText>(("_text", text.GetComponent<TextMeshProUGUI>()), ("_config", animation));
        }
    }

    // The example's scripted play of this part, printed as it happens.
    public static partial class Play
    {
        /// <summary>
        /// Reached through the controller added in BuildTasks, so it works only once that
        /// controller exists.
        /// </summary>
        static TaskManager TaskManager => TaskFlowController.Instance.TaskManager;
        /// <summary>
        /// Reads the popup's title, objective and OK labels by the object names given in
        /// BuildTasks, so renaming those objects changes what is reported.
        /// </summary>
        static string Popup() => $"'{Text("Popup Title")}': '{Text("Popup Objective")}' [{Text("Task Popup OK Label")}]";
        /// <summary>
        /// Uses activeSelf, so it reports the HUD object's own flag even while a parent is
        /// inactive.
        /// </summary>
        static string TaskHud() => UI("Task HUD").activeSelf ? $"'{Text("Task Objective")}' {Text("Task Progress")}" : "hidden";
        static ulong Gems() => JalteRio.ChefKnight.Economy.PlayerInventory.Instance[Content.Gem];

        /// <summary>
        /// The saved index is 0-based and printed 1-based: currentTaskIndex 0 reads "1 of" followed
        /// by Content.Tasks.Count.
        /// </summary>
        public static string TaskLine() => $"{(TaskManager.ActiveTask ? $"{SaveDataHandler.Instance.data.currentTaskIndex + 1} of {Content.Tasks.Count}" : "none")}, HUD {TaskHud()}; tutorials seen: [{string.Join(", ", SaveDataHandler.Instance.data.seenTutorials)}]";

        /// <summary>
        /// The steps run in a fixed order on shared saved state: accept the first task, dismiss its
        /// tutorial, play one run, then claim the reward and take the next task.
        /// </summary>
        public static void Tasks()
        {
            // The first task comes after the second attempt.
            var popup = UI("Task Popup Panel");
            // The panel turns active when the popup opens, so this waits for the first task's
            // popup.
            Host.RunUntil(() => popup.activeInHierarchy, 60 * 2);
            Report.Line($"after attempt {SaveDataHandler.Instance.data.amountOfAttempts} the popup shows {Popup()}; task HUD {TaskHud()}");
            Program.Click("Task Popup OK");
            // A few frames let the click take effect before the state is read.
            Host.RunFrames(5);
            Report.Line($"task accepted: popup open {popup.activeInHierarchy}, task HUD {TaskHud()}");

            // The task widget's first appearance brings its tutorial, once; the pause input closes it.
            Host.RunUntil(() => PopupManager.Instance.Active, 60);
            // The window is held before Escape so that the line after can test this same reference
            // once it is gone.
            var tutorial = PopupManager.Instance.Active;
            Report.Line($"tutorial window: '{tutorial.View.Description.GetLocalizedString()}'");
            Press(Key.Escape);
            Host.RunSeconds(1f);
            Report.Line($"Escape: tutorial window gone {!tutorial}, saved as seen: {SaveDataHandler.Instance.data.GetSeenTutorial(Content.TasksTutorial)}");

            // A run: the kills of the knives the player stands and throws count toward the task; the death screen shows the round's progress.
            bool Complete() => TaskManager.ActiveTask.IsComplete(SaveDataHandler.Instance.data.gameplayStatistics);
            StartRunFromLevelSelect();
            // Stops as soon as the task is done or the round ends, whichever comes first. If the
            // round ends first, the completion line below is skipped.
            Host.RunUntil(() => Complete() || !RunManager.Instance.RoundInProgress, 60 * 60);
            if (Complete()) Report.Line($"task complete during the run: HUD {TaskHud()}, popup open {popup.activeInHierarchy} (it waits for the kitchen)");
            // The callback reads the death screen's task text while the run is being ended.
            EndRunBackToKitchen(() => Report.Line($"death screen task line: '{Text("Death Screen Task Text")}'"));

            // Back in the kitchen the completed task is claimed: one gem, and the next task.
            ulong gems = Gems();
            Report.Line($"the popup shows {Popup()}; wallet {gems} gem(s)");
            // The first click claims the reward; the popup then shows the next task, which the
            // second click accepts.
            Program.Click("Task Popup OK");
            Host.RunFrames(5);
            Report.Line($"reward claimed: wallet {Gems()} gem(s); the popup shows {Popup()}");
            Program.Click("Task Popup OK");
            Host.RunFrames(5);
            Report.Line($"task {SaveDataHandler.Instance.data.currentTaskIndex + 1} of {Content.Tasks.Count}: HUD {TaskHud()}");
        }
    }
}
