/*
 * Keeps _identifier registered with LevelBorderConfiner only while this component is enabled.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
	public class ConfineTransformToLevelBorder : MonoBehaviour
	{
		[SerializeField] private Component _identifier;

		void OnEnable() => LevelBorderConfiner.Instance.Add(_identifier);

		void OnDisable() => LevelBorderConfiner.Instance.Remove(_identifier);
	}
}
