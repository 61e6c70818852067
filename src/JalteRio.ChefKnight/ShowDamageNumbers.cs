/*
 * While enabled, listens to an inspector-assigned component's damage events. For each hit, it asks
 * the damage number spawner to show the dealt amount and the critical flag at a random offset from
 * that component's position.
 */
using System;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class ShowDamageNumbers : MonoBehaviour
    {
        [SerializeField]
        private MonoBehaviour _damageable;

        public MinMax2 damageNumberSpawnOffset = new(new(-0.3f, 1.1f), new(0.3f, 1.2f));

        private void OnEnable()
        {
            (_damageable as IDamageable).DamageTaken += OnDamageTaken;
        }

        private void OnDisable()
        {
            (_damageable as IDamageable).DamageTaken -= OnDamageTaken;
        }
        
        private void OnDamageTaken(DamageTakenEvent damageTaken)
        {
            // The offset comes from the MinMax2 range, whose default spans x -0.3..0.3 and y
            // 1.1..1.2; the dealt amount is cast to uint.
            DamageNumberSpawner.Instance.ShowNumber((Vector2)_damageable.transform.position + 
                damageNumberSpawnOffset.Random(),
                (uint)damageTaken.amountDealt, 
                damageTaken.isCritical);
        }
    }
}
