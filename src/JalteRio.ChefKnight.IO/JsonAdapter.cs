/*
 * Lets Unity's JSON serialization store Hash128 values as their text form and read them back by
 * parsing that text, with the adapter registered globally as the runtime starts.
 */
using System.Numerics;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using UnityEngine;
using Unity.Collections;
using Unity.Serialization.Json;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;

namespace JalteRio.ChefKnight.IO
{
	class JsonAdapter : IJsonAdapter<Hash128>
	{
		/// <summary>
		/// Register custom adapter on startup.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void RegisterAdapter()
		{
			JsonSerialization.AddGlobalAdapter(new JsonAdapter());
		}

		public void Serialize(in JsonSerializationContext<Hash128> context, Hash128 hash)
		{
			// Deserialize parses exactly this string, so the two methods must stay symmetric.
			context.Writer.WriteValue(hash.ToString());
		}

		public Hash128 Deserialize(in JsonDeserializationContext<Hash128> context)
		{
			return Hash128.Parse(context.SerializedValue.AsStringView().ToString());
		}
	}
}
