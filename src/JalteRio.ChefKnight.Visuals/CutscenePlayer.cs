/*
 * A feedback player for cutscenes that resumes paused feedbacks each time the Submit input is
 * performed. It also has a helper that spawns a cutscene prefab and waits until that instance is
 * destroyed.
 */
using Cysharp.Threading.Tasks;
using JalteRio.ChefKnight.IO;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight.Visuals
{
	public class CutscenePlayer : MMF_Player 
	{
		InputListener _input;

		void OnAdvanceInput(InputAction.CallbackContext _) => ResumeFeedbacks();

		protected override void Start()
		{
			base.Start();
			_input = InputListener.Instance;
			_input.Submit.performed += OnAdvanceInput;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (_input)
				_input.Submit.performed -= OnAdvanceInput;
		}

        public static async UniTask CompleteCutscene(GameObject cutscenePrefab, System.Threading.CancellationToken cancellationToken)
        {
            // The predicate uses Unity's object truth test, which turns false once the instance is
            // destroyed. The token can end the wait sooner.
            await UniTask.WaitWhile(Instantiate(cutscenePrefab, Vector3.zero, Quaternion.identity, null), c => c, cancellationToken: cancellationToken);
        }
    }
}
