using System;
using System.Collections.Generic;
using JalteRio.ChefKnight.Economy;

namespace JalteRio.ChefKnight.IO
{
	/// <summary>The player's progress, written to the profile's save file by SaveDataHandler.</summary>
	[Serializable]
	public struct SaveData
	{
		public int biomesCompleted;
		public int amountOfAttempts;
		public float totalPlayTime;
		public int currentTaskIndex = -1; // no task until TaskFlowController gives the first one
		public ulong currentTaskBaseline;
		public int latestUnlockedRecipeIndex;
		/// <summary>
		/// One byte-sized level per skill. The array is sized by EnsureSkillLevelsSize and summed
		/// by TotalSkillsUnlocked.
		/// </summary>
		public byte[] skillLevels;
		public Inventory<ItemUnion> resources;
		public GameplayStatistics gameplayStatistics;
		public List<string> seenTutorials;

		/// <summary>
		/// The explicit constructor is needed for field initializers to run. default(SaveData)
		/// still gives currentTaskIndex 0.
		/// </summary>
		public SaveData() { }
	}
}
