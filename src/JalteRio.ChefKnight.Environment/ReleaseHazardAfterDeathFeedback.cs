/*
 * Releases a hazard a set time after its killable starts dying. _killable is only used if it
 * implements IKillable; otherwise nothing subscribes and no release ever happens. At most one
 * release coroutine is pending: a new AboutToDie, or this component being enabled or disabled,
 * stops the previous one.
 */
using System.Collections;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace JalteRio.ChefKnight.Environment
{
    [DisallowMultipleComponent]
    public class ReleaseHazardAfterDeathFeedback : MonoBehaviour
    {
        [SerializeField]
        private Hazard _hazard;

        [SerializeField]
        private MonoBehaviour _killable;

        [SerializeField]
        private MMF_Player _onAboutToDieFeedback;

        [SerializeField]
        private MMF_Player _onDeathFeedback;

        [SerializeField, Min(0f)]
        private float _extraDelay;

        private Coroutine _releaseRoutine;

        private void Awake()
        {
            // Falls back to a Hazard on the same object when none is assigned.
            if (_hazard == null)
            {
                _hazard = GetComponent<Hazard>();
            }
        }

        private void OnEnable()
        {
            CancelReleaseRoutine();

            if (_killable is IKillable killable)
            {
                killable.AboutToDie += OnAboutToDie;
            }
        }

        private void OnDisable()
        {
            if (_killable is IKillable killable)
            {
                killable.AboutToDie -= OnAboutToDie;
            }

            CancelReleaseRoutine();
        }

        private void OnAboutToDie()
        {
            CancelReleaseRoutine();
            _releaseRoutine = StartCoroutine(ReleaseAfterDelay(GetReleaseDelay()));
        }

        /// <summary>
        /// The delay is the longer of the two feedback durations plus _extraDelay, and a missing
        /// feedback counts as 0. For example, 0.5 and 1.2 plus 0.3 gives 1.5.
        /// </summary>
        private float GetReleaseDelay()
        {
            var delay = 0f;

            if (_onAboutToDieFeedback)
            {
                delay = Mathf.Max(delay, _onAboutToDieFeedback.TotalDuration);
            }

            if (_onDeathFeedback)
            {
                delay = Mathf.Max(delay, _onDeathFeedback.TotalDuration);
            }

            return delay + _extraDelay;
        }

        private IEnumerator ReleaseAfterDelay(float delay)
        {
            // With a zero delay, the coroutine releases before its first yield, so the release
            // happens inside OnAboutToDie.
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            // The handle is cleared before releasing. If Release leads to OnDisable on this
            // object, CancelReleaseRoutine then finds nothing to stop.
            _releaseRoutine = null;

            // IsActive stops a hazard that was already released from being released again.
            if (_hazard && _hazard.IsActive)
            {
                _hazard.Release();
            }
        }

        private void CancelReleaseRoutine()
        {
            if (_releaseRoutine == null)
            {
                return;
            }

            StopCoroutine(_releaseRoutine);
            _releaseRoutine = null;
        }
    }
}
