namespace JalteRio.ChefKnight.IO
{
	/// <summary>A platform account; the default value means nobody is signed in.</summary>
	public readonly struct PlatformUserInfo
	{
		public readonly string profileId;
		public readonly string displayName;
		public readonly string localeCode;

		public PlatformUserInfo(string profileId, string displayName, string localeCode)
		{
			this.profileId = profileId;
			this.displayName = displayName;
			this.localeCode = localeCode;
		}

		public bool IsValid => !string.IsNullOrEmpty(profileId);
	}
}
