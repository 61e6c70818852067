/*
 * Turns a StatType into a writable reference to its field inside a Stats value: it adds the
 * resolved byte offset to the struct's address and reinterprets those bytes as T.
 */
using System;
using System.Runtime.CompilerServices;
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
	public static partial class StatsExtensions
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		unsafe static ref byte GetRef(ref this Stats stats, StatType statType)
		{
			byte* ptr = (byte*)Unsafe.AsPointer(ref stats);
			ptr += statType.ResolvedStatIndex;
			return ref Unsafe.AsRef<byte>(ptr);
		}

		/// <summary>
		/// The caller picks T; Add picks it from IsFloat.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ref T GetRef<T>(ref this Stats stats, StatType statType)
			where T : unmanaged, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
			=> ref Unsafe.As<byte, T>(ref stats.GetRef(statType));
	}
}
