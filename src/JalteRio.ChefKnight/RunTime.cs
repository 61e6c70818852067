/*
 * Keeps a separate game clock whose deltas are Unity's deltas times TimeScale. Setting TimeScale
 * to 0 freezes Time and DeltaTime without touching Unity's own time scale.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
	public static class RunTime
	{
		public static float Time { get; private set; } = 0f;
		public static float TimeScale { get; set; } = 1f;
		public static float FixedDeltaTime { get; private set; } = 0f;
		public static float DeltaTime { get; private set; } = 0f;

		public static void Restart()
		{
			Time = 0;
			TimeScale = 1;
			FixedDeltaTime = 0;
			DeltaTime = 0;
		}

		public static void FixedUpdate()
		{
			FixedDeltaTime = UnityEngine.Time.fixedDeltaTime * TimeScale;
		}

		public static void Update()
		{
			DeltaTime = UnityEngine.Time.deltaTime * TimeScale;
			RunTime.Time += DeltaTime;
		}
	}
}
