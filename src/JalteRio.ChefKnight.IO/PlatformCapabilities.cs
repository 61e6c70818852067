/*
 * Answers platform feature questions from one family value. The family starts as Desktop, changes
 * only through Override, and returns to Desktop when play mode starts. Only Desktop allows
 * resolution changes, quitting and a mouse; only Console blocks frame-rate control and external
 * links.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.IO
{
	/// <summary>What the running platform allows; console builds (or a stand-in) override the family.</summary>
	public static class PlatformCapabilities
	{
		public enum Family { Desktop, Console, Mobile }

		public static Family Current { get; private set; } = Family.Desktop;

		public static void Override(Family family) => Current = family;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetOnEnterPlayMode() => Current = Family.Desktop;

		public static bool CanChangeResolution => Current == Family.Desktop;
		public static bool CanControlFrameRate => Current != Family.Console;
		public static bool CanQuitToDesktop => Current == Family.Desktop;
		public static bool HasMouse => Current == Family.Desktop;
		public static bool CanOpenExternalLinks => Current != Family.Console;
		public static bool ShowDebugTools => Debug.isDebugBuild;
	}
}
