/*
 * Declares an empty MonoBehaviour component with no fields or behavior.
 */
namespace JalteRio.ChefKnight
{
	public class VolumeController : UnityEngine.MonoBehaviour
	{

	}
}
