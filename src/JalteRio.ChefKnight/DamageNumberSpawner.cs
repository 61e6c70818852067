/*
 * Spawns pooled damage numbers, tints and sizes them by whether the hit was critical, and keeps
 * one spawner reachable through a static Instance. Awake registers the first spawner and destroys
 * any later one before the inherited pool setup runs. Each ShowNumber overload first checks the
 * player's damage-number setting. It then takes a number from the base class pool at the requested
 * position and passes damage and color to the number. Finally it starts its animation with scale
 * and duration multipliers. Those visual values come from the assigned config asset, or from
 * hard-coded fallbacks when none is set.
 */
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.UI;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class DamageNumberSpawner : FloatingNumbersSpawner<DamageNumber>
    {
        [SerializeField] private DamageNumberVisualsConfig _visualsConfig;

        private static readonly Color DefaultDamageColor = Color.white;
        private static readonly Color DefaultCritColor = new Color(1f, 0.9f, 0.2f, 1f);

        public static DamageNumberSpawner Instance { get; private set; }

        protected override void Awake()
        {
            bool TryRegisterSingleton()
            {
                bool canRegister = Instance == null;

                if (canRegister)
                {
                    Instance = this;
                    return canRegister;
                }

                Destroy(gameObject);
                return canRegister;
            }

            // A duplicate returns here without calling base.Awake, so its pool is never built.
            if (!TryRegisterSingleton())
            {
                return;
            }

            base.Awake();
        }

        public DamageNumber ShowNumber(Vector2 spawnPositionWorld, uint damage, bool isCritical = false)
        {
            // Null comes back when numbers are switched off, so callers must handle a null result.
            if (!DamageNumbersEnabled)
            {
                return null;
            }

            DamageNumber number = GetNumber(spawnPositionWorld);
            ApplyVisuals(number, damage, isCritical);
            return number;
        }

        public DamageNumber ShowNumber(Vector2 spawnPositionWorld, float minX, float maxX,
            float minY, float maxY, uint damage, bool isCritical = false)
        {
            if (!DamageNumbersEnabled)
            {
                return null;
            }

            // Random.Range with floats can return either bound, so minX -0.5 and maxX 0.5 shift
            // the number by up to half a unit either way.
            spawnPositionWorld.x += UnityEngine.Random.Range(minX, maxX);
            spawnPositionWorld.y += UnityEngine.Random.Range(minY, maxY);

            DamageNumber number = GetNumber(spawnPositionWorld);
            ApplyVisuals(number, damage, isCritical);
            return number;
        }

        private static bool DamageNumbersEnabled
        {
            get
            {
                SettingsDataHandler instance = SettingsDataHandler.Instance;
                // With no settings handler loaded, numbers default to shown.
                return instance == null || instance.data[SettingsData.SettingBool.DamageNumbers];
            }
        }

        private void ApplyVisuals(DamageNumber number, uint damage, bool isCritical)
        {
            number.SetProperties(damage, GetColor(isCritical));
            // The multipliers scale the values from the number's animation config; without a
            // visuals config a crit grows 1.45 times larger and lasts 1.15 times longer.
            number.AnimateWithMultipliers(GetScaleMultiplier(isCritical), GetDurationMultiplier(isCritical));
        }

        private Color GetColor(bool isCritical)
        {
            // Unity's object test treats an unassigned or destroyed asset as false, so both cases
            // fall back to the defaults.
            if (!_visualsConfig)
            {
                return isCritical ? DefaultCritColor : DefaultDamageColor;
            }

            var visual = _visualsConfig.Visual;
            return isCritical ? visual.critColor : visual.damageColor;
        }

        private float GetScaleMultiplier(bool isCritical)
        {
            if (!_visualsConfig)
            {
                return isCritical ? 1.45f : 1f;
            }

            var visual = _visualsConfig.Visual;
            return isCritical ? visual.critScaleMultiplier : visual.damageScaleMultiplier;
        }

        private float GetDurationMultiplier(bool isCritical)
        {
            if (!_visualsConfig)
            {
                return isCritical ? 1.15f : 1f;
            }

            var visual = _visualsConfig.Visual;
            return isCritical ? visual.critDurationMultiplier : visual.damageDurationMultiplier;
        }
    }
}
