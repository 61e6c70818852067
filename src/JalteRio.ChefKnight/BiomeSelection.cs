/*
 * Drives the biome-selection screen. It sets each biome toggle's unlocked state from the save
 * data, selects the furthest unlocked biome, and previews the selected biome's picture and up to
 * three of its enemies, each shown in a hidden style until the save reports it revealed. Selection
 * changes pass through OnBiomeSelected into RefreshPreview, which also runs when the component is
 * enabled and whenever GameManager raises OnGameplayScreenClosed. When the preview widgets are not
 * assigned, Awake builds them under this object's RectTransform, reusing children it finds by
 * name.
 */
using System;

using JalteRio.Utils;

using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace JalteRio.ChefKnight
{
    using IO;
    using UI;

    public partial class BiomeSelection : MonoBehaviour
    {
        /// <summary>
        /// Fixes the number of enemy preview rows; it also sizes the intro-floor buffer and the
        /// slot array that EnsurePreviewUi builds.
        /// </summary>
        private const int EnemyPreviewSlotCount = 3;

        /// <summary>
        /// The position in this array is the biome index handed to each toggle and to
        /// SelectBiomeToggle.
        /// </summary>
        [SerializeField] private BiomeSelectionToggle[] _biomeSelectionToggles = new BiomeSelectionToggle[4];

        [Header("Biome Preview")]
        [SerializeField] private Image _biomePreviewImage = null;
        [SerializeField] private EnemyPreviewSlot[] _enemyPreviewSlots = new EnemyPreviewSlot[EnemyPreviewSlotCount];
        [SerializeField] private Color _hiddenEnemyIconColor = Color.black;
        [SerializeField] private string _hiddenEnemyName = "???";
        /// <summary>
        /// Reused on every refresh, so computing intro floors allocates nothing.
        /// </summary>
        private readonly int[] _enemyIntroFloorBuffer = new int[EnemyPreviewSlotCount];
        /// <summary>
        /// BackgroundMusicController reads this through GameManager to pick the combat track.
        /// </summary>
        public int SelectedBiome { get; private set; }

        private void Awake()
        {
            EnsurePreviewUi();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so a disabled screen gets no refreshes.
            GameManager.OnGameplayScreenClosed += RefreshPreview;
            RefreshPreview();
        }

        private void OnDisable()
        {
            GameManager.OnGameplayScreenClosed -= RefreshPreview;
        }

        public void UpdateButtons()
        {
            BiomesCollection biomesConfig = GameManager.Instance.BiomesConfig;
            SaveData save = SaveDataHandler.Instance.data;
            for (int i = 0; i < _biomeSelectionToggles.Length; i++)
            {
                // A biome is unlocked when its index is at most biomesCompleted; with
                // biomesCompleted at 2, toggles 0 to 2 unlock.
                _biomeSelectionToggles[i].UpdateButton(i, (save.biomesCompleted >= i), this);
            }

            SelectMostRecentlyUnlockedBiome();
            RefreshPreview();
        }

        public void OnBiomeSelected(int biome)
        {
            SelectedBiome = biome;
            RefreshPreview();
        }

        public void SelectMostRecentlyUnlockedBiome()
        {
            SaveData save = SaveDataHandler.Instance.data;
            int biomeIndex = 0;

            for (int i = 0; i < _biomeSelectionToggles.Length; i++)
            {
                // The loop keeps overwriting, so the last unlocked index wins; the result is 0
                // when none is unlocked.
                if (save.GetBiomeUnlocked(i))
                    biomeIndex = i;
            }

            SelectBiomeToggle(biomeIndex);
        }

        private void SelectBiomeToggle(int biomeIndex)
        {
            // Only the first group found on a toggle is relaxed below.
            ToggleGroup group = null;
            for (int i = 0; i < _biomeSelectionToggles.Length; i++)
            {
                if (_biomeSelectionToggles[i] && _biomeSelectionToggles[i]._toggle && _biomeSelectionToggles[i]._toggle.group)
                {
                    group = _biomeSelectionToggles[i]._toggle.group;
                    break;
                }
            }

            bool allowSwitchOffWasEnabled = false;
            if (group)
            {
                allowSwitchOffWasEnabled = group.allowSwitchOff;
                // Allowing switch-off lets every toggle be cleared without the group turning one
                // back on; the original setting is restored right after.
                group.allowSwitchOff = true;
            }

            for (int i = 0; i < _biomeSelectionToggles.Length; i++)
            {
                if (_biomeSelectionToggles[i] && _biomeSelectionToggles[i]._toggle)
                    _biomeSelectionToggles[i].SetIsOnWithoutNotify(false);
            }

            if (group)
                group.allowSwitchOff = allowSwitchOffWasEnabled;

            // The uint cast rejects negative and too-large indices in a single comparison; an
            // invalid index leaves every toggle off.
            if ((uint)biomeIndex < (uint)_biomeSelectionToggles.Length && _biomeSelectionToggles[biomeIndex]._toggle)
                _biomeSelectionToggles[biomeIndex].SetIsOnWithoutNotify(true);

            // Called directly because the toggles were changed without notifications.
            OnBiomeSelected(biomeIndex);
        }

        public int GetHighestUnlockedBiomeIndex()
        {
            // Matches UpdateButtons, where every index up to biomesCompleted counts as unlocked.
            return SaveDataHandler.Instance.data.biomesCompleted;
        }

        // Shows the selected biome's picture and its enemies, named only once the player has met them.
        private void RefreshPreview()
        {
            BiomesCollection biomes = GameManager.Instance.BiomesConfig;
            // A missing config, or a selection outside it, hides the whole preview.
            if (!biomes || (uint)SelectedBiome >= (uint)biomes.Count)
            {
                SetPreviewVisible(false);
                return;
            }

            BiomeConfig biome = biomes[SelectedBiome];
            SetPreviewVisible(true);
            if (_biomePreviewImage)
            {
                _biomePreviewImage.sprite = biome.selectionPreviewImage;
                // Unity's object truth test shows the image only when the biome has a preview
                // sprite.
                _biomePreviewImage.enabled = biome.selectionPreviewImage;
            }

            EnemyData[] enemies = biome.selectionPreviewEnemies ?? Array.Empty<EnemyData>();
            int slotCount = Mathf.Min(_enemyPreviewSlots.Length, EnemyPreviewSlotCount);
            for (int i = 0; i < slotCount; i++)
                _enemyIntroFloorBuffer[i] = i < enemies.Length ? GetIntroFloor(biome, enemies[i]) : 0;

            SaveData save = SaveDataHandler.Instance.data;
            for (int i = 0; i < slotCount; i++)
            {
                EnemyData enemy = i < enemies.Length ? enemies[i] : null;
                // Slots past the end of the enemy list pass a null enemy, and SetEnemySlot hides
                // those rows.
                SetEnemySlot(i, enemy, save.IsEnemyRevealed(enemy, _enemyIntroFloorBuffer[i]));
            }
        }

        // The first floor (1-based) of the biome whose waves hold the enemy, 0 when none does.
        private static int GetIntroFloor(BiomeConfig biome, EnemyData enemy)
        {
            int floor = 0;
            foreach (LevelConfig level in biome)
            {
                // The counter rises before the check, so the biome's first level is floor 1; an
                // enemy that first appears in the third level gives 3.
                floor++;
                foreach (EnemySpawnEntry entry in level.Enemies)
                    if (entry.enemy == enemy)
                        return floor;
            }

            return 0;
        }

        private void SetEnemySlot(int slotIndex, EnemyData enemy, bool revealed)
        {
            if ((uint)slotIndex >= (uint)_enemyPreviewSlots.Length)
                return;

            var slot = _enemyPreviewSlots[slotIndex];
            // Hides the row when no enemy fills it.
            slot.SetActive(enemy);
            if (!enemy)
                return;

            if (slot.Icon)
            {
                slot.Icon.sprite = enemy.Icon;
                // A hidden enemy still shows its icon, tinted with _hiddenEnemyIconColor.
                slot.Icon.color = revealed ? Color.white : _hiddenEnemyIconColor;
                slot.Icon.enabled = enemy.Icon;
            }

            if (revealed)
            {
                SetLocalizedText(slot.Name, enemy.DisplayName);
            }
            else
            {
                SetDirectText(slot.Name, _hiddenEnemyName);
            }
        }

        private void SetPreviewVisible(bool visible)
        {
            if (_biomePreviewImage)
                _biomePreviewImage.gameObject.SetActive(visible);

            // Every row is shown here; SetEnemySlot then hides the rows that have no enemy.
            for (int i = 0; i < _enemyPreviewSlots.Length; i++)
                _enemyPreviewSlots[i].SetActive(visible);
        }

        [Serializable]
        private struct EnemyPreviewSlot
        {
            [field: SerializeField] public Image Icon { get; private set; }
            [field: SerializeField] public LocalizeStringEvent Name { get; private set; }
            /// <summary>
            /// A slot counts as wired only when it has both its icon and its name component.
            /// </summary>
            public bool IsValid => Icon && Name;

            public EnemyPreviewSlot(Image icon, LocalizeStringEvent name)
            {
                Icon = icon;
                Name = name;
            }

            public void SetActive(bool active)
            {
                if (Icon)
                {
                    // Toggles the icon's parent, the row object, so icon and name hide together;
                    // the name's parent is used only when there is no icon.
                    Icon.transform.parent.gameObject.SetActive(active);
                    return;
                }

                if (Name)
                    Name.transform.parent.gameObject.SetActive(active);
            }
        }

        private static void SetLocalizedText(LocalizeStringEvent target, UnityEngine.Localization.LocalizedString localizedString)
        {
            if (!target)
                return;

            // SetDirectText disables the component, so it is switched back on before localized
            // text is used again.
            if (!target.enabled)
                target.enabled = true;

            target.StringReference = localizedString;
            target.RefreshString();
        }

        private static void SetDirectText(LocalizeStringEvent target, string text)
        {
            if (!target)
                return;

            // Disabled so the localization component stops supplying its own string; the
            // placeholder reaches the listeners directly through OnUpdateString.
            target.enabled = false;
            target.OnUpdateString.Invoke(text ?? string.Empty);
        }

        private void EnsurePreviewUi()
        {
            // Nothing to build when the image and all three slots are already assigned.
            if (_biomePreviewImage && HasEnemySlots())
                return;

            // The layout needs a RectTransform; without one, the preview stays as assigned in the
            // inspector.
            if (transform is not RectTransform viewRect)
                return;

            if (viewRect.sizeDelta.x < 760f)
                viewRect.sizeDelta = new Vector2(760f, viewRect.sizeDelta.y);

            var panelRect = viewRect.Find("Biome Preview") as RectTransform;
            if (!panelRect)
            {
                // A newly created panel sits left of centre, and the toggle group is shifted right
                // to make room. An existing panel leaves the toggles where they are.
                panelRect = CreateRect("Biome Preview", viewRect, new Vector2(-210f, -55f), new Vector2(170f, 305f));

                var toggleGroup = viewRect.Find("Toggle Group") as RectTransform;
                if (toggleGroup)
                {
                    toggleGroup.anchoredPosition = new Vector2(105f, toggleGroup.anchoredPosition.y);
                }
            }

            if (!_biomePreviewImage)
            {
                var imageRect = CreateRect("Biome Preview Image", panelRect, new Vector2(0f, 85f), new Vector2(150f, 95f));
                _biomePreviewImage = imageRect.gameObject.AddComponent<Image>();
                _biomePreviewImage.preserveAspect = true;
                _biomePreviewImage.color = Color.white;
            }

            if (!panelRect.Find("Bestiary")?.GetComponent<TMPro.TMP_Text>())
            {
                CreateText("Bestiary", panelRect, new Vector2(0f, 15f), new Vector2(160f, 32f), "Bestiary", 24f);
            }

            // An array of the wrong size is replaced, which drops any entries assigned to it.
            if (_enemyPreviewSlots == null || _enemyPreviewSlots.Length != EnemyPreviewSlotCount)
                _enemyPreviewSlots = new EnemyPreviewSlot[EnemyPreviewSlotCount];

            for (int i = 0; i < EnemyPreviewSlotCount; i++)
            {
                if (_enemyPreviewSlots[i].IsValid)
                    continue;

                var rowRect = panelRect.Find($"Enemy Slot {i + 1}") as RectTransform;
                if (!rowRect)
                {
                    // Rows stack downward 42 units apart, at y = -28, -70 and -112.
                    rowRect = CreateRect($"Enemy Slot {i + 1}", panelRect, new Vector2(0f, -28f - i * 42f), new Vector2(160f, 34f));
                }

                var icon = rowRect.Find("Icon")?.GetComponent<Image>();
                if (!icon)
                {
                    var iconRect = CreateRect("Icon", rowRect, new Vector2(-61f, 0f), new Vector2(28f, 28f));
                    icon = iconRect.gameObject.AddComponent<Image>();
                    icon.preserveAspect = true;
                }

                // An existing Name child is reused only if it already carries a
                // LocalizeStringEvent.
                var name = rowRect.Find("Name")?.GetComponent<LocalizeStringEvent>();
                if (!name)
                {
                    var text = CreateText("Name", rowRect, new Vector2(23f, 0f), new Vector2(110f, 30f), _hiddenEnemyName, 18f);
                    name = text.gameObject.AddComponent<LocalizeStringEvent>();
                    // The listener copies each string into the TMP text, and both SetLocalizedText
                    // and SetDirectText rely on it.
                    name.OnUpdateString.AddListener(value => text.text = value);
                }

                _enemyPreviewSlots[i] = new EnemyPreviewSlot(icon, name);
            }
        }

        private bool HasEnemySlots()
        {
            if (_enemyPreviewSlots == null || _enemyPreviewSlots.Length != EnemyPreviewSlotCount)
                return false;

            for (int i = 0; i < EnemyPreviewSlotCount; i++)
            {
                if (!_enemyPreviewSlots[i].IsValid)
                    return false;
            }

            return true;
        }

        private static RectTransform CreateRect(string objectName, Transform parent, Vector2 anchoredPosition, Vector2 size)
        {
            // Copies the parent's layer, so the new object belongs to the same UI layer.
            var rect = new GameObject(objectName, typeof(RectTransform)) { layer = parent.gameObject.layer }.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Vector2 anchor = new Vector2(0.5f, 0.5f);
            rect.anchorMax = anchor;
            rect.anchorMin = anchor;
            // Centred anchors and pivot make anchoredPosition an offset from the parent's centre.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
            return rect;
        }

        private static TMPro.TMP_Text CreateText(string objectName, Transform parent, Vector2 anchoredPosition, Vector2 size, string text, float fontSize)
        {
            var rect = CreateRect(objectName, parent, anchoredPosition, size);
            var tmp = rect.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            tmp.color = new Color32(95, 61, 45, 255);
            // Labels are not raycast targets, so they don't catch clicks.
            tmp.raycastTarget = false;
            return tmp;
        }
    }
}
