/*
 * Persists SettingsData as JSON using Unity's JsonUtility, and publishes the asset as the static
 * Instance that SettingsData.Instance reads through. Load falls back to fresh defaults when the
 * file is missing or cannot be read or parsed. Save creates the folder if needed and logs a
 * failure instead of throwing, so a bad or locked file never stops the game.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using JalteRio.Utils.IO;

namespace JalteRio.ChefKnight.IO
{
	[CreateAssetMenu(menuName = "Game/IO/SettingsData")]
	public class SettingsDataHandler : DataPersistenceHandler<SettingsData>
	{
		public static SettingsDataHandler Instance { get; private set; }
		
		[SerializeField] private AudioMixer _audioMixer;

		public AudioMixer AudioMixer => _audioMixer;

		protected override void OnEnable()
		{
			// Assigned before the base hook, so SettingsData.Instance already resolves to this
			// handler while that hook runs.
			Instance = this;
			base.OnEnable();
		}
		public override void Init() => data = new SettingsData();
		protected override void Load()
		{
			string fullPath = FullPath;
			if (File.Exists(fullPath)) //if file exists
            {
                try //and can be read
                {
					data = new(); //in case defaults are missing and the file is partial
                    // FromJsonOverwrite sets only the fields present in the text, so anything
                    // missing keeps the value from the fresh instance.
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(fullPath), data);
                }
                catch (Exception e) //can't read it
                {
                    Debug.LogWarning($"Failed to load settings from '{fullPath}'. Reverting to defaults.\n{e}");
                    Init(); //do init default
                }
            }
            else //otherwise
            {
                Init(); //do init default
            }
		}
		public override void Save()
		{
			//Save data
			string fullPath = FullPath;
            try
            {
                // CreateDirectory does nothing when the folder already exists, so the first save
                // also works on a clean install.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                File.WriteAllText(fullPath, JsonUtility.ToJson(data));
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to save settings to '{fullPath}'.\n{e}");
            }
		}
	}
}
