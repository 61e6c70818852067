using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using JalteRio.Utils.Collections;
using JalteRio.Utils.Extensions;
using UnityEngine;
using CancellationTokenExtensions  = JalteRio.Utils.Extensions.CancellationTokenExtensions;

namespace JalteRio.ChefKnight
{
	/// <summary>
	/// Token source that records its registrations on parent tokens, so disposing it also
	/// unregisters it from those parents.
	/// </summary>
	public sealed class ChildCancellationTokenSource : CancellationTokenSource
	{
		/// <summary>
		/// Mutable struct held in a field: it must be used in place, because a copy would lose
		/// track of the rented list.
		/// </summary>
		struct CancellationTokenRegistrationList : System.IDisposable
		{
			PooledListHandle<CancellationTokenRegistration> registrations;

			public void Register(CancellationTokenRegistration registration)
			{
				// A null list means nothing has been rented yet, so sources that never register
				// never rent one.
				List<CancellationTokenRegistration> list = registrations;
				if (list == null)
				{
					registrations = PooledListHandle<CancellationTokenRegistration>.Rent();
					list = registrations;
				}
				list.Add(registration);
			}

			public void Dispose()
			{
				List<CancellationTokenRegistration> list = registrations;
				if (list.NullOrEmpty()) return;
				// Registrations are disposed newest first, in reverse order of registration.
				for (var i = registrations.Count - 1; i >= 0; --i)
				{
					var registration = registrations[i];
					registration.Dispose();
				}

				// Cleared before it goes back to the pool, so the next renter starts with an empty
				// list.
				list.Clear();
				registrations.Dispose();
				// Reset so a second Dispose sees a null list and returns early.
				registrations = default;
			}
		}

		// We can't use a regular list because we need to dispose all of the
		// CancellationTokenRegistration members when the source is disposed
		// so that parent tokens pointed at source don't hold a reference.
		CancellationTokenRegistrationList registrations;

		protected override void Dispose(bool disposing)
		{
			// Registrations are released before the base source is disposed.
			registrations.Dispose();
			base.Dispose(disposing);
		}

		internal void Register(CancellationTokenRegistration registration)
		{
			registrations.Register(registration);
		}
	}

	public static class ChildCancellationTokenExtensions
	{
		/// <summary>
		///   Gets a <see cref="CancellationTokenSource"/> and <see cref="CancellationToken"/>
		///   that will be canceled when this <see cref="MonoBehaviour"/> is destroyed.
		/// </summary>
		/// <param name="monoBehaviour">
		///   The <see cref="MonoBehaviour"/> to get the cancellation token for.
		/// </param>
		/// <param name="source">
		///   The <see cref="CancellationTokenSource"/> to use.
		/// </param>
		/// <returns>
		///   A <see cref="CancellationTokenSource"/> and <see cref="CancellationToken"/>
		///   that will be canceled when this <see cref="MonoBehaviour"/> is destroyed.
		/// </returns>
		public static CancellationToken GetCancellationTokenSource(
			this MonoBehaviour monoBehaviour, ref ChildCancellationTokenSource source)
		{
			// A live source is reused; a cancelled one is replaced with a fresh one.
			if (source is { })
			{
				// this is safe to call from multiple threads.
				if (!source.IsCancellationRequested) return source.Token;

				// cancel the existing token.
				source.TryCancel();

				// dispose it since its not being used.
				source.Dispose();
			}

			// The new source is linked to this component's destroy token, so destroying the
			// component cancels it.
			source = new ChildCancellationTokenSource();
			LinkCancelNoAlloc(monoBehaviour.destroyCancellationToken, source);
			return source.Token;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static CancellationTokenRegistration LinkCancelNoAlloc(this CancellationToken cancellationToken, ChildCancellationTokenSource source)
		{
			
			// Stored on the source so that disposing the source also removes this registration
			// from the parent token.
			var registration = CancellationTokenExtensions.LinkCancelNoAlloc(cancellationToken, source);
			source.Register(registration);
			return registration;
		}
	}
}
