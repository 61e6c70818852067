/*
 * Loads its data from a JSON file when the asset is enabled and writes it back when the asset is
 * disabled. Subclasses can change the path, the serializer settings or the defaults. A missing or
 * unreadable file yields a fresh default object.
 */
using System;
using System.IO;
using Unity.Serialization.Json;
using UnityEngine;

namespace JalteRio.Utils.IO
{
	// Keeps one data object and persists it as a JSON file under Application.persistentDataPath.
	public abstract class DataPersistenceHandler<T> : ScriptableObject where T : new()
	{
		[SerializeField] protected string _fileName = typeof(T).Name + ".json";

		[NonSerialized] public T data;

		public virtual string FullPath => Path.Combine(Application.persistentDataPath, _fileName);

		protected virtual JsonSerializationParameters SerializationParameters => default;

		protected virtual void OnEnable() => Load();
		protected virtual void OnDisable() => Save();

		public virtual void Init() => data = new T();

		protected virtual void Load()
		{
			string fullPath = FullPath;
			if (!File.Exists(fullPath))
			{
				Init();
				return;
			}
			try
			{
				// Any read or parse error is logged and replaced with defaults, so the next Save
				// overwrites the bad file.
				data = JsonSerialization.FromJson<T>(File.ReadAllText(fullPath), SerializationParameters);
			}
			catch (Exception e)
			{
				Debug.LogWarning($"Failed to load '{fullPath}'. Reverting to defaults.\n{e}");
				Init();
			}
		}

		public virtual void Save()
		{
			string fullPath = FullPath;
			// Creates the folder first so that writing to a path in a subfolder does not fail.
			Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			File.WriteAllText(fullPath, JsonSerialization.ToJson(data, SerializationParameters));
		}

		public void Delete()
		{
			string fullPath = FullPath;
			if (File.Exists(fullPath)) File.Delete(fullPath);
		}
	}
}
