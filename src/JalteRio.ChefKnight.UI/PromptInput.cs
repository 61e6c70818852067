namespace JalteRio.ChefKnight.UI
{
	// The UI input that confirms a prompt option.
	public enum PromptInput
	{
		Submit,
		/// <summary>
		/// Either input may be the one that confirms an option.
		/// </summary>
		Cancel
	}
}
