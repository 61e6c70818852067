/*
 * Exposes the item-visual pool through a static Instance set in Awake, where it also indexes the
 * dish prefab's entry. The Get extension draws from entry 0.
 */
using JalteRio.ChefKnight.Pool;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public class ItemsVisualsPool : MultiPool<Item>
    {
        [SerializeField] private Item _dishPrefab;

        public static ItemsVisualsPool Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            ItemsVisualsPool.Instance = this;
            _ = this[_dishPrefab];
        }
    }

    public static class DishesVisualsPoolExtensions
    {
        public static Item Get(this ItemsVisualsPool pool)
        {
            return pool[0].Get();
        }
    }
}
