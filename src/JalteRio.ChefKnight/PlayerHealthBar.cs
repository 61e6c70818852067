/*
 * Shows the player's health as a row of heart images: one heart per point of the max health stat,
 * with a full sprite for each point of current health. It subscribes to static run-start,
 * health-changed and stats-changed events in Awake and unsubscribes in OnDestroy, so it keeps
 * updating even while disabled. A run start or a stats change rebuilds the row and then repaints
 * it; a health change only repaints it.
 */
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

        // One heart image per point of the player's maximum health.
        private void RebuildHearts()
        {
            // Without a stats manager, the current count is kept, so the loops below change
            // nothing.
            int maxHealth = PlayerStatsManager.Instance ? PlayerStatsManager.Instance.Stats.player.health : _hearts.Count;

            // Extra hearts are removed from the end of the row, keeping the indices of the
            // remaining hearts in line with health points.
            while (_hearts.Count > maxHealth)
            {
                Destroy(_hearts[^1].gameObject);
                _hearts.RemoveAt(_hearts.Count - 1);
            }

            while (_hearts.Count < maxHealth)
                _hearts.Add(Instantiate(_heartPrefab, _heartsContainer.transform));
        }

        private void RefreshHearts()
        {
            // Skips repainting when there is no player or health manager, leaving the sprites as
            // they were.
            if (!PlayerManager.HasInstance || !PlayerManager.Instance.PlayerHealthManager)
                return;

            // With 5 hearts and current health 3, indices 0–2 are full and 3–4 are empty.
            for (int i = 0; i < _hearts.Count; i++)
                _hearts[i].sprite = i < PlayerManager.Instance.PlayerHealthManager.CurrentHealth ? _heartFull : _heartEmpty;
        }
    }
}
