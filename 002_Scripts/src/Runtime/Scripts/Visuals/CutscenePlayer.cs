using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.Visuals
{
	public class CutscenePlayer : MMF_Player 
	{
		void OnAdvanceInput(InputAction.CallbackContext _) => ResumeFeedbacks();

        public static async UniTask CompleteCutscene(GameObject cutscenePrefab, System.Threading.CancellationToken cancellationToken)
        {
            await UniTask.WaitWhile(Instantiate(cutscenePrefab, Vector3.zero, Quaternion.identity, null), c => c, cancellationToken: cancellationToken);
        }
    }
}
