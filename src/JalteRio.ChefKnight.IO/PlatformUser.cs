/*
 * Tracks the signed-in account through a replaceable provider. The default desktop provider never
 * requires sign-in and always returns the empty user. Setting a provider, signing in and signing
 * out all pass through SetUser. SetUser stores the user, points the save handler's profile at the
 * user's profile id or the default profile, and raises DisplayNameChanged.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.IO
{
	/// <summary>The signed-in platform user. On a desktop nobody needs to sign in; a console provider registers itself with <see cref="SetProvider"/>.</summary>
	public static class PlatformUser
	{
		public static event UnityAction<string> DisplayNameChanged;
		public static event UnityAction SignedOut;

		private static PlatformUserInfo _user;

		public static IPlatformUserProvider Provider { get; private set; } = new DesktopUserProvider();
		public static bool RequiresSignIn => Provider.RequiresSignIn;
		public static bool IsSignedIn => _user.IsValid;
		public static string ProfileId => IsSignedIn ? _user.profileId : SaveDataHandler.DEFAULT_PROFILE;
		public static string DisplayName => _user.displayName ?? string.Empty;

		/// <summary>
		/// Runs as play mode starts and puts the provider and user back to their defaults, so
		/// nothing from an earlier session carries over.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetOnEnterPlayMode()
		{
			Provider = new DesktopUserProvider();
			_user = default;
		}

		public static void SetProvider(IPlatformUserProvider provider)
		{
			Provider = provider;
			SetUser(provider.CurrentUser);
		}

		public static async UniTask<bool> TrySignInAsync(InputDevice device, CancellationToken cancellationToken)
		{
			// If the provider returns the empty user, the profile falls back to the default one
			// and false is returned.
			SetUser(await Provider.SignInAsync(device, cancellationToken));
			return IsSignedIn;
		}

		public static void NotifySignedOut()
		{
			SetUser(default);
			SignedOut?.Invoke();
		}

		// Each user keeps their save in their own profile folder.
		private static void SetUser(PlatformUserInfo user)
		{
			_user = user;
			// When no save handler instance exists yet, the profile id is not applied anywhere.
			if (SaveDataHandler.Instance) SaveDataHandler.Instance.profile = ProfileId;
			DisplayNameChanged?.Invoke(DisplayName);
		}

		private sealed class DesktopUserProvider : IPlatformUserProvider
		{
			public bool RequiresSignIn => false;
			public PlatformUserInfo CurrentUser => default;
			public UniTask<PlatformUserInfo> SignInAsync(InputDevice device, CancellationToken cancellationToken = default) => UniTask.FromResult(CurrentUser);
		}
	}
}
