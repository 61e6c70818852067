/*
 * A singleton pool of enemy health bars. Awake records the instance and reads the indexer with the
 * prefab, discarding the result, before TryGet hands out bars from pool[0].
 */
using JalteRio.ChefKnight.Pool;
using UnityEngine;

namespace JalteRio.ChefKnight.UI;

public class EnemyHealthBarPool : MultiPool<EnemyHealthBar> {

    [SerializeField] private EnemyHealthBar _healthBarPrefab;

    public static EnemyHealthBarPool Instance {get; private set;}

    protected override void Awake() {
        base.Awake();
        Instance = this;
        _ = this[_healthBarPrefab];
    }
}

public static class EnemyHealthBarPoolExtensions {

    public static bool TryGet(this EnemyHealthBarPool pool, out EnemyHealthBar bar) {
        if (!pool.enabled)
            return bar = null;
        
        // The assigned bar converts to bool, so a null or destroyed result returns false.
        return bar = pool[0].Get();
    }
}
