/*
 * Abstracts a platform's accounts: whether sign-in is required, the current user, and an
 * asynchronous, cancellable sign-in tied to an input device.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.IO
{
	/// <summary>A platform's account service, registered through <see cref="PlatformUser.SetProvider"/>.</summary>
	public interface IPlatformUserProvider
	{
		bool RequiresSignIn { get; }
		PlatformUserInfo CurrentUser { get; }
		UniTask<PlatformUserInfo> SignInAsync(InputDevice device, CancellationToken cancellationToken = default);
	}
}
