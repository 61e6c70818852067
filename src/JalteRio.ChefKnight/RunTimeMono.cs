using UnityEngine;
using JalteRio.Utils;

namespace JalteRio.ChefKnight
{
	/// <summary>
	/// Runs very early each frame, so RunTime's deltas are current before other scripts read them.
	/// Duplicate instances remove only this component.
	/// </summary>
	[DefaultExecutionOrder(-(int)1e9)]
	public class RunTimeMono : MonoBehaviour
	{
		static RunTimeMono Instance { get; set; }
		void Awake()
		{
			if (!TryRegisterSingleton())
				return;

			RunTime.Restart();

			bool TryRegisterSingleton()
			{
				bool registered;
				if (registered = Instance == null)
				{
					Instance = this;
				}
				else Destroy(this);

				return registered;
			}
		}

		void FixedUpdate()
		{
			RunTime.FixedUpdate();
		}

		void Update()
		{
			RunTime.Update();
		}
	}
}
