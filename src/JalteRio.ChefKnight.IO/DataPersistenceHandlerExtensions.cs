using System.IO;
using JalteRio.Utils.IO;
using UnityEngine;

namespace JalteRio.ChefKnight.IO
{
	public static class DataPersistenceHandlerExtensions
	{
		public static bool ProperSaveExists<T>(this DataPersistenceHandler<T> handler) where T : new()
		{
			string fullPath = handler.FullPath;
			// A null or empty path counts as no save, and the disk is never probed.
			return !string.IsNullOrEmpty(fullPath) && File.Exists(fullPath);
		}
		public static bool SaveExistsOrCanBeMigrated(this SaveDataHandler handler)
        {
            // Don't probe for the "0" save when there is no signed-in user. Xbox certification
            // also fails if the user is signed out during save access.
            if (PlatformUser.RequiresSignIn && !PlatformUser.IsSignedIn) return false;
            // A save under DEFAULT_PROFILE counts as migratable.
            return handler.ProperSaveExists() || DefaultSaveExists();

			bool DefaultSaveExists()
			{
				string simulatedSavePath = handler.GetFullPath(SaveDataHandler.DEFAULT_PROFILE);
				return !string.IsNullOrEmpty(simulatedSavePath) && File.Exists(simulatedSavePath);
			}
        }
		public static void ResetProgress<T>(this DataPersistenceHandler<T> handler) where T : new()
		{
			// Delete runs first, then Init, so progress restarts from fresh defaults rather than
			// reloaded data.
			handler.Delete();
			handler.Init();
		}
	}
}
