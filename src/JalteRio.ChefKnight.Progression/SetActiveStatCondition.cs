/*
 * Shows or hides a GameObject depending on whether a player stat meets a threshold. The check runs
 * on enable and each time PlayerStatsManager reports a change, and the handler is removed on
 * disable.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    public partial class SetActiveStatCondition : MonoBehaviour
    {
        [SerializeField] private GameObject _toActivate;
        [SerializeField] private Skill.StatDelta _stat;

        private void OnEnable()
        {
            PlayerStatsManager.OnStatsChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            PlayerStatsManager.OnStatsChanged -= Refresh;
        }

        // Shows _toActivate once the player's stat reaches the value set in _stat.
        private void Refresh()
        {
            // With no stats manager present, the object keeps its current active state.
            if (!PlayerStatsManager.Instance)
            {
                return;
            }

            Stats stats = PlayerStatsManager.Instance.Stats;
            // The stat type decides whether the float or the int view of the threshold and stat is
            // compared.
            _toActivate.SetActive(_stat.statType.IsFloat
                ? stats.GetRef<float>(_stat.statType) >= _stat.statFloat
                : stats.GetRef<int>(_stat.statType) >= _stat.statInt);
        }
    }
}
