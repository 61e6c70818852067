/*
 * Exercises the save handler end to end: statistics, unlocks and skill levels written by the
 * running game's handler are read back by a second handler on the same file, requested saves
 * follow their delay, cancellation and flush, a corrupt file gives a new game, the
 * unlock-everything button persists, and task instances survive JSON by content id. FreshHandler
 * is the independent reader: it starts from disk rather than from the singleton's memory, so each
 * of its loads shows what was actually written.
 */
using System.Collections.Generic;
using System.IO;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using Unity.Serialization.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ChefKnight.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Fills the private resource lookup and the file name, so this handler reads the same save
        /// file the running game writes.
        /// </summary>
        static SaveDataHandler FreshHandler() => Host.CreateAsset<SaveDataHandler>("SaveData", s => s.Set("_resourceLookup", Content.Lookup).Set("_fileName", "save.json"));

        [Fact]
        public void ProgressWrittenByOneHandlerIsReadByAFreshOneAndResetRemovesIt()
        {
            World.StartFirstRun();
            var handler = SaveDataHandler.Instance;
            // A ref local, so every change below lands in the handler's own data rather than in a
            // copy that Save would never see.
            ref var data = ref handler.data;
            var changed = new List<StatKey>();
            data.gameplayStatistics.StatChanged += changed.Add;
            // Kill count before this test's kill, since the setup run may already have recorded
            // some; the loaded count must be this plus one.
            ulong kills = data.gameplayStatistics[Content.Slime];
            data.gameplayStatistics.RegisterEnemyKilled(Content.Slime);
            data.gameplayStatistics.RegisterResourceGathered(Content.Tomato, 3);
            // Between them the two gatherings must raise the Meadow biome key and the total money
            // earned key.
            data.gameplayStatistics.RegisterResourceGathered(Content.Gold, 5);
            Assert.Contains(new StatKey(StatKind.EnemyKilledById, Content.Slime), changed);
            Assert.Contains(new StatKey(StatKind.ResourcesGatheredInBiome, BiomeId.Meadow), changed);
            Assert.Contains(new StatKey(StatKind.TotalMoneyEarned), changed);
            // Expected after loading: biome 1 unlocked but not 2, levels {0, 2, 0}, and a
            // skills-bought total of 2, the sum of those levels, though no purchase was
            // registered.
            data.SetBiomeUnlocked(1);
            data.EnsureSkillLevelsSize(3);
            data.skillLevels[1] = 2;
            // Save writes at once, since the fresh handler reads the file right after.
            handler.Save();

            var fresh = FreshHandler();
            Assert.True(fresh.TryLoad());
            var saved = handler.data.gameplayStatistics;
            var loaded = fresh.data.gameplayStatistics;
            Assert.Equal(kills + 1, loaded[Content.Slime]);
            Assert.Equal(saved.Count, loaded.Count);
            Assert.Equal(saved.TotalEnemiesKilled, loaded.TotalEnemiesKilled);
            Assert.Equal(saved.TotalResourcesGathered, loaded.TotalResourcesGathered);
            Assert.Equal(saved.GetResourceGathered(BiomeId.Meadow), loaded.GetResourceGathered(BiomeId.Meadow));
            Assert.Equal(saved.TotalMoneyEarned, loaded.TotalMoneyEarned);
            Assert.Equal(2UL, loaded.TotalSkillsBought);
            Assert.True(fresh.data.GetBiomeUnlocked(1));
            Assert.False(fresh.data.GetBiomeUnlocked(2));
            Assert.Equal(new byte[] { 0, 2, 0 }, fresh.data.skillLevels);
            Assert.Equal(1, fresh.data.amountOfAttempts);

            // ResetProgress must delete the file and clear the in-memory data, so neither a
            // migration nor a new handler can bring the progress back.
            fresh.ResetProgress();
            Assert.False(File.Exists(fresh.FullPath));
            Assert.False(fresh.SaveExistsOrCanBeMigrated());
            Assert.Equal(0, fresh.data.amountOfAttempts);
            Assert.Empty(fresh.data.gameplayStatistics);
            Assert.False(FreshHandler().TryLoad());
        }

        [Fact]
        public void ARequestedSaveIsWrittenWhenDueOrFlushedAndCanBeCancelled()
        {
            World.StartFirstRun();
            var handler = SaveDataHandler.Instance;
            File.Delete(handler.FullPath);
            // With a 1 s delay the file is still absent at 0.5 s and present at 1.1 s, after which
            // no save is pending.
            handler.RequestSave(1f);
            Host.RunSeconds(0.5f);
            Assert.False(File.Exists(handler.FullPath));
            Host.RunSeconds(0.6f);
            Assert.True(File.Exists(handler.FullPath));
            Assert.False(handler.HasPendingSave);

            File.Delete(handler.FullPath);
            handler.RequestSave(0.2f);
            // A cancelled request leaves nothing for Flush to write; Flush writes only a pending
            // save, and then writes it at once even with 60 s left.
            handler.CancelPendingSave();
            Host.RunSeconds(0.5f);
            Assert.False(File.Exists(handler.FullPath));
            handler.FlushPendingSave();
            Assert.False(File.Exists(handler.FullPath));
            handler.RequestSave(60f);
            handler.FlushPendingSave();
            Assert.True(File.Exists(handler.FullPath));
        }

        [Fact]
        public void AnUnreadableSaveIsContinuedAsANewGame()
        {
            World.Reset();
            string path = Path.Combine(Application.persistentDataPath, "save", SaveDataHandler.DEFAULT_PROFILE, "save.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Truncated JSON, so loading fails; Continue must still start a run, with the attempt
            // count starting again at 1 rather than the file's 4.
            File.WriteAllText(path, "{ \"amountOfAttempts\": 4, ");
            World.Start();
            Program.Click("Continue");
            Assert.True(Host.RunUntil(() => SceneManager.GetActiveScene().buildIndex == 1 && RunManager.Instance.RoundInProgress, 1800));
            Assert.Equal(1, SaveDataHandler.Instance.data.amountOfAttempts);
            // The broken file is replaced by a save that loads.
            Assert.True(FreshHandler().TryLoad());
        }

        [Fact]
        public void UnlockEverythingUnlocksBiomesRecipesAndSkillsAndSaves()
        {
            World.StartFirstRun();
            Program.Click("Unlock Everything");
            var data = SaveDataHandler.Instance.data;
            Assert.True(data.GetBiomeUnlocked(4));
            Assert.Equal(KitchenManager.Instance.Recipes.Length - 1, data.latestUnlockedRecipeIndex);
            Assert.All(Content.SkillTree, node => Assert.Equal(node.Value.costPerLevel.Length, data.skillLevels[node.index]));
            var saved = FreshHandler();
            Assert.True(saved.TryLoad());
            Assert.Equal(4, saved.data.biomesCompleted);
            Assert.Equal(data.skillLevels, saved.data.skillLevels);
        }

        [Fact]
        public void ATaskInstanceReadsBackItsTaskByContentIdAndNoneForAnIdTheLookupLacks()
        {
            World.Boot();
            var task = JsonSerialization.FromJson<TaskInstance>(JsonSerialization.ToJson(new TaskInstance(Content.KillTask, 7)));
            Assert.Same(Content.KillTask, task.task);
            Assert.Equal(7UL, task.baseline);

            // A definition absent from the lookup reads back as a null task, while its baseline is
            // kept.
            var dropped = JsonSerialization.FromJson<TaskInstance>(JsonSerialization.ToJson(new TaskInstance(Content.Define<TaskDefinition>("Dropped Task"), 3)));
            Assert.Null(dropped.task);
            Assert.Equal(3UL, dropped.baseline);
        }
    }
}
