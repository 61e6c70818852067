namespace JalteRio.ChefKnight.IO
{
	/// <summary>A platform account; the default value means nobody is signed in.</summary>
	public readonly struct PlatformUserInfo
	{
		public readonly string profileId;
		public readonly string displayName;

		// The account's locale is not used: the game keeps its own language setting.
		public PlatformUserInfo(string profileId, string displayName, string localeCode)
		{
			this.profileId = profileId;
			this.displayName = displayName;
		}

		/// <summary>
		/// Only profileId decides this. A display name without a profile id still means signed out.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(profileId);
	}
}
