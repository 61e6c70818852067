/*
 * Sums damage per weapon source during a run and keeps the finished run's breakdown after the run
 * ends. A static hook forces the singleton instance to exist on every scene load, so static calls
 * from weapons always have a target. Run start clears both breakdowns, and run end saves the
 * current one as the completed result.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
namespace JalteRio.ChefKnight
{
    public class WeaponDamageTracker : MMSingleton<WeaponDamageTracker>
    {
        WeaponDamageBreakdown _currentRunBreakdown;
        WeaponDamageBreakdown _lastCompletedRunBreakdown;

        public WeaponDamageBreakdown CurrentRunBreakdown => _currentRunBreakdown;
        public WeaponDamageBreakdown LastCompletedRunBreakdown => _lastCompletedRunBreakdown;
        public bool HasCompletedRun { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterSceneBootstrap()
        {
            SceneManager.sceneLoaded -= EnsureInstanceOnSceneLoad;
            SceneManager.sceneLoaded += EnsureInstanceOnSceneLoad;
        }

        static void EnsureInstanceOnSceneLoad(Scene scene, LoadSceneMode mode)
        {
            // Reading Instance is enough to create the singleton when it is missing.
            _ = Instance;
        }

        void OnEnable()
        {
            RunManager.OnRunStarted += OnRunStarted;
            RunManager.OnRunEnded += OnRunEnded;
        }

        void OnDisable()
        {
            RunManager.OnRunStarted -= OnRunStarted;
            RunManager.OnRunEnded -= OnRunEnded;
        }

        void OnRunStarted()
        {
            _currentRunBreakdown.Clear();
            // The previous run's result stops being available as soon as a new run starts.
            _lastCompletedRunBreakdown.Clear();
            HasCompletedRun = false;
        }

        void OnRunEnded()
        {
            _lastCompletedRunBreakdown = _currentRunBreakdown;
            HasCompletedRun = true;
        }

        public static void RegisterDamage(WeaponDamageSource source, float amount)
        {
            if (amount <= 0f) return;
            Instance.RegisterDamageInternal(source, amount);
        }

        public static void RegisterAppliedDamage(WeaponDamageSource source, float hpBefore, IDamageable target)
        {
            if (target == null) return;
            // Records the HP the target actually lost. Going from 10 to 3 records 7. A gain gives
            // 0, which RegisterDamage ignores.
            RegisterDamage(source, Mathf.Max(0f, hpBefore - target.CurrentHP));
        }

        void RegisterDamageInternal(WeaponDamageSource source, float amount)
        {
            _currentRunBreakdown.AddDamage(source, amount);
        }
    }
}
