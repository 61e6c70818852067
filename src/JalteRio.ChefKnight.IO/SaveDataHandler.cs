using UnityEngine;
using Unity.Serialization.Json;
using JalteRio.Utils.IO;
using System.IO;
using System;

namespace JalteRio.ChefKnight.IO
{
	[CreateAssetMenu(menuName = "Game/IO/SaveData")]
	public class SaveDataHandler : DataPersistenceHandler<SaveData>
	{
		/// <summary>
		/// Profile folder name used before profile slots existed. TryLoad also migrates from this
		/// folder.
		/// </summary>
		public const string DEFAULT_PROFILE = "0";

		[NonSerialized] public string profile = DEFAULT_PROFILE;
		[SerializeField] private Economy.ContentLookup _resourceLookup;

		/// <summary>
		/// A negative value means no save is pending. Otherwise it holds an absolute realtime
		/// deadline.
		/// </summary>
		[NonSerialized] private float _pendingSaveRealtime = -1f;
		/// <summary>
		/// Realtime of the last load, init or save. Save adds the time since then to playtime, so
		/// each span is counted only once.
		/// </summary>
		[NonSerialized] private float _lastSaveRealtime = 0;

		public static SaveDataHandler Instance { get; private set; }
		public bool HasPendingSave => _pendingSaveRealtime >= 0f;
		public override string FullPath => GetFullPath(profile);

		private const string PATH = "save";

		protected override JsonSerializationParameters SerializationParameters => new()
        {
            // Skip type marker cost since this class never stores/loads references.
            DisableSerializedReferences = true,
            DisableValidation = true
        };

		protected override void OnEnable()
		{
			_resourceLookup.OnEnable();
			Instance = this;
		}
		protected override void OnDisable() { }

		/// <summary>
        /// Tries to load the save data from disk.
        /// </summary>
        /// <returns>True if a save file was found and loaded; otherwise false.</returns>
        public bool TryLoad()
        {
			//For players before the profile slot system, a save may still exist in the default profile folder
            bool TryMoveFromDefaultBandAid()
			{
				string simulatedSavePath = GetFullPath(DEFAULT_PROFILE);
				if (File.Exists(simulatedSavePath))
				{
					string parentDirectory = Path.GetDirectoryName(simulatedSavePath);
					string newParentDirectory = Path.GetDirectoryName(FullPath);
					try
					{
						// Directory.Move throws if the destination exists, so any folder for the
						// current profile is deleted first, with everything in it.
						if (Directory.Exists(newParentDirectory)) Directory.Delete(newParentDirectory, true);
						Directory.Move(parentDirectory, newParentDirectory); 
					}
					catch (IOException e)
					{
						Debug.LogError(e);
						return false;
					}

					Debug.Log($"Migrated save file from {parentDirectory} to {newParentDirectory}.");
					return true;
				}
				return false;
			}
			// Without a signed-in user, neither the profile save nor the migration is touched.
			if (!UserReady()) return false;

			bool saveFound = this.ProperSaveExists();
            if (!saveFound) saveFound = TryMoveFromDefaultBandAid();

			if (saveFound)
            {
                Load();
                // These run after Load so that later code can rely on the collections whatever
                // file was read.
                data.EnsureCollections();
				data.EnsureGameplayStatisticsSkillsUnlockedCache();
            }
            return saveFound;
        }
		protected override void Load()
        {
            base.Load();
            // Resetting the clock here keeps time spent before loading out of the saved playtime.
            _lastSaveRealtime = Time.realtimeSinceStartup;
        }
        public override void Init()
        {
			if (!UserReady()) return;

            base.Init();
            _lastSaveRealtime = Time.realtimeSinceStartup;
            data.EnsureCollections();
        }

        /// <summary>Marks the save as pending so it gets flushed after <paramref name="delay"/> seconds.</summary>
        public void RequestSave(float delay)
        {
            // realtimeSinceStartup ignores timeScale, so a paused game still flushes. A later call
            // replaces the deadline. Example: delay 2 at realtime 10 flushes at the first
            // SavePendingIfDue at or after 12.
            _pendingSaveRealtime = Time.realtimeSinceStartup + delay;
        }

        /// <summary>Call from MonoBehaviour.Update to flush a pending save when its timer expires.</summary>
        public void SavePendingIfDue()
        {
            if (HasPendingSave && Time.realtimeSinceStartup >= _pendingSaveRealtime)
                Save();
        }

        /// <summary>Immediately flush any pending save right now (ignoring the timer).</summary>
        public void FlushPendingSave()
        {
            if (HasPendingSave)
                Save();
        }

        /// <summary>Drop a pending save without writing (e.g. user pressed back and changes are already saved).</summary>
        public void CancelPendingSave()
        {
            _pendingSaveRealtime = -1f;
        }

        public override void Save()
        {
			_pendingSaveRealtime = -1f; //So you always save now and specific requests can be dropped properly
			// The pending flag is cleared before this check, so a save skipped for sign-in is
			// dropped, not retried.
			if (!UserReady()) return;

			// With no data, the playtime clock is not advanced, so that time is counted in the
			// next real save.
			if (!data.Exists()) return;
			float currentTimestamp = Time.realtimeSinceStartup;
            // Example: last save at 100 s and now 160 s adds 60 s.
            data.IncreasePlaytime(currentTimestamp - _lastSaveRealtime);
			_lastSaveRealtime = currentTimestamp;

            data.EnsureCollections();
			// The amount under the default ItemUnion key is forced to 0 on every write.
			data.resources[default(Economy.ItemUnion)] = 0;
			base.Save();
        }

		private static bool UserReady()
        {
            if (!PlatformUser.RequiresSignIn || PlatformUser.IsSignedIn) return true;
            // If you hit this, a Save/Load was called before sign-in or before the platform was ready.
            // Xbox cert forbids the user being signed out during save access, so we don't recover here.
            Debug.LogError("[SaveDataHandler] Save access attempted before sign-in. This is a certification failure on Xbox. Find the caller in the stack trace below.");
            return false;
        }

		/// <summary>
		/// Layout is persistentDataPath/save/&lt;profile&gt;/&lt;_fileName&gt;. Migration moves the
		/// whole &lt;profile&gt; folder.
		/// </summary>
		public string GetFullPath(string profileOverride) => Path.Combine(Application.persistentDataPath, PATH, profileOverride, _fileName);
	}
}
