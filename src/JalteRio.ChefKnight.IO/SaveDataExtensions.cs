/*
 * Extension methods that read and change a SaveData struct through in and ref parameters, so
 * writes land in the caller's variable rather than in a copy. They cover skill levels, biome, task
 * and recipe progress, attempt and playtime counters, and tutorial and reveal checks. They also
 * provide two repair steps, EnsureCollections and EnsureGameplayStatisticsSkillsUnlockedCache.
 * These fill in missing collections and resync a cached skill total after a load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.UI;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight.IO
{
	public static class SaveDataExtensions
	{
		public static void EnsureSkillLevelsSize(this ref SaveData save, int size)
		{
			// A missing array, or one longer than size, is replaced by a new zeroed array of
			// exactly size. A shorter array is grown and keeps its levels, so [1,2] with size 4
			// becomes [1,2,0,0].
			if (save.skillLevels == null || save.skillLevels.Length > size)
			{
				save.skillLevels = new byte[size];
			}
			else if (save.skillLevels.Length < size)
			{
				byte[] newArray = new byte[size];
				Array.Copy(save.skillLevels, newArray, save.skillLevels.Length);
				save.skillLevels = newArray;
			}
		}
		
		/// <summary>
		/// Every biome index up to biomesCompleted counts as unlocked, so a value of 2 opens biomes
		/// 0, 1 and 2. The setter overwrites the value outright, so it can also lower it.
		/// </summary>
		public static bool GetBiomeUnlocked(this in SaveData save, int biome) => save.biomesCompleted >= biome;
		public static void SetBiomeUnlocked(this ref SaveData save, int biome) => save.biomesCompleted = biome;
		
		public static void IncreaseAmountOfAttempts(this ref SaveData save) => save.amountOfAttempts++;
		/// <summary>
		/// Negative session lengths are clamped to zero, so the total playtime never decreases.
		/// </summary>
		public static void IncreasePlaytime(this ref SaveData save, float sessionTime) => save.totalPlayTime += Mathf.Max(0f, sessionTime);
		
		public static void IncreaseCurrentTaskIndex(this ref SaveData save) => save.currentTaskIndex++;
		public static void IncreaseLatestUnlockedRecipeIndex(this ref SaveData save) => save.latestUnlockedRecipeIndex++;
		public static void SetLatestUnlockedRecipeIndex(this ref SaveData save, int index) => save.latestUnlockedRecipeIndex = index;
		public static void EnsureGameplayStatisticsSkillsUnlockedCache(this ref SaveData save)
		{
			// The statistics are held as object so that, if GameplayStatistics is a value type,
			// SetValue changes this boxed instance, which is then cast back and stored. Passing
			// the field directly would box a throwaway copy.
			object statistics = save.gameplayStatistics;
			//No public API on outer GameplayStatistics for this.
			var boughtField = typeof(GameplayStatistics).GetField("_totalSkillsBought", BindingFlags.NonPublic | BindingFlags.Instance);
			// The private counter is overwritten with the sum of all skill levels, so after this
			// call it matches skillLevels.
			boughtField.SetValue(statistics, save.TotalSkillsUnlocked());
			save.gameplayStatistics = (GameplayStatistics)statistics;
		}
		public static void EnsureCollections(this ref SaveData save)
		{
			// This uses the inventory's bool conversion; when that is false, a new empty inventory
			// takes its place.
			if (!save.resources)
			{
				save.resources = new Inventory<ItemUnion>();
			}

			save.gameplayStatistics.EnsureCollections();
			save.seenTutorials ??= new();
			// Caps biome progress at 4, so GetBiomeUnlocked never reports biomes beyond index 4.
			save.biomesCompleted = math.min(save.biomesCompleted, 4);
		}
		
		public static bool IsEnemyRevealed(this in SaveData save, EnemyData enemy, int introFloorBase1)
		{
			// A null enemy, or one with an intro floor of 0 or less, always counts as revealed;
			// any other enemy is revealed only once the statistics contain it.
			if (!enemy || introFloorBase1 <= 0)
				return true;
			return save.gameplayStatistics.ContainsKey(enemy);
		}
		public static bool IsResourceRevealed(this in SaveData save, Resource resource) => save.gameplayStatistics.ContainsKey(resource);
		
		/// <summary>
		/// A null tutorial list reads as not seen instead of throwing.
		/// </summary>
		public static bool GetSeenTutorial(this in SaveData save, string tutorialName) => save.seenTutorials?.Contains(tutorialName) == true;
		public static void SetSeenTutorial(this ref SaveData save, string tutorialName)
		{
			save.seenTutorials ??= new List<string>();
			// Names that are already present are skipped, so each tutorial appears in the list at
			// most once.
			if (!save.seenTutorials.Contains(tutorialName))
				save.seenTutorials.Add(tutorialName);
		}
		public static bool GetSeenTutorial(this in SaveData save, TutorialData tutorial) => save.GetSeenTutorial(tutorial.name);
		public static void SetSeenTutorial(this ref SaveData save, TutorialData tutorial) => save.SetSeenTutorial(tutorial.name);

		public static ulong TotalSkillsUnlocked(this ReadOnlySpan<byte> skillLevels)
		{
			ulong result = 0;
			// Adds up every level, so [2, 0, 3] gives 5; the ulong accumulator keeps long arrays
			// from wrapping.
			for (int i = 0; i < skillLevels.Length; i++)
			{
				result += skillLevels[i];
			}

			return result;
		}
		/// <summary>
		/// A null skillLevels array converts to an empty span, so the total is 0.
		/// </summary>
		public static ulong TotalSkillsUnlocked(this in SaveData save) => ((ReadOnlySpan<byte>)save.skillLevels).TotalSkillsUnlocked();
		/// <summary>
		/// A save counts as existing only when its statistics report Valid; SaveDataHandler.Save
		/// writes nothing otherwise.
		/// </summary>
		public static bool Exists(this in SaveData save) => save.gameplayStatistics.Valid;
	}
}
