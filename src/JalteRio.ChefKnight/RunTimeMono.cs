using UnityEngine;
using JalteRio.Utils;

namespace JalteRio.ChefKnight
{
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
				bool react;
				if (react = Instance == null)
				{
					Instance = this;
				}
				else Destroy(this);

				return react;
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
