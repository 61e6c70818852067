using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    public partial class PlayerHealthBar : MonoBehaviour
    {
        [SerializeField] private HorizontalLayoutGroup _heartsContainer;
        [SerializeField] private Image _heartPrefab;
        [SerializeField] private Sprite _heartFull;
        [SerializeField] private Sprite _heartEmpty;

        private List<Image> _hearts = new();

        private void Awake()
        {
            RunManager.OnRunStarted += StartRun;
            PlayerHealthManager.OnHealthChanged += RefreshHearts;
            PlayerStatsManager.OnStatsChanged += SyncToCurrentStats;
        }

        private void OnDestroy()
        {
            RunManager.OnRunStarted -= StartRun;
            PlayerHealthManager.OnHealthChanged -= RefreshHearts;
            PlayerStatsManager.OnStatsChanged -= SyncToCurrentStats;
        }

        private void StartRun()
        {
            RebuildHearts();
            RefreshHearts();
        }

        private void SyncToCurrentStats()
        {
            RebuildHearts();
            RefreshHearts();
        }


        private void RefreshHearts()
        {
            if (!PlayerManager.Instance || !PlayerManager.Instance.PlayerHealthManager)
                return;

            for (int i = 0; i < _hearts.Count; i++)
                _hearts[i].sprite = i < PlayerManager.Instance.PlayerHealthManager.CurrentHealth ? _heartFull : _heartEmpty;
        }
    }
}
