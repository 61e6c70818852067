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
    }
}
