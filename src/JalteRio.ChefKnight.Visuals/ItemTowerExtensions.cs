/*
 * Builds ItemTower operations on ItemUnion data: taking the bottom item, adding a pooled visual
 * showing an item's icon, reinitialising the visual at an index, and making the tower mirror an
 * inventory sequence.
 */
using System.Collections.Generic;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.Pool;
using Cysharp.Threading.Tasks;
using Unity.Mathematics;

namespace JalteRio.ChefKnight.Visuals
{
    public static class ItemTowerExtensions
    {
        public static bool Remove(this ItemTower tower, out Item item)
        {
            // Index 0 is the bottom of the tower.
            return tower.Remove(0, out item);
        }

        public static Item Add(this ItemTower tower, ItemUnion item, int index = -1)
        {
            Item itemVisuals = ItemsVisualsPool.Instance.Get();
            itemVisuals.Renderer.sprite = item.Icon;

            tower.Add(itemVisuals, index);
            return itemVisuals;
        }

        /// <summary>
        /// Does not attempt to perform insertion here - just assumes that is already done/will be done later.
        /// </summary>
        public static void Set(this ItemTower tower, ItemUnion item, int index)
        {
            // An existing slot is reinitialised in place. Any index at or past Count appends a new
            // visual at the top instead, and so does a negative index, through the unsigned cast.
            if ((uint)index < tower.Count)
            {
                tower[index].item.Init(item, tower.SortingLayer, index);
            }
            else
            {
                tower.Add(item);
            }
        }

        public static void MatchInventory<TEnumerable>(this ItemTower tower, TEnumerable inventory)
            where TEnumerable : IEnumerable<ItemUnion>
        {
            // index ends at the last inventory position, or -1 for an empty inventory. The loop
            // below then removes and releases every entry above it: an inventory of 2 against a
            // tower of 5 releases entries 4, 3 and 2.
            var index = -1;
            foreach (ItemUnion inventoryItem in inventory)
            {
                index++;
                tower.Set(inventoryItem, index);
            }

            for (int i = tower.Count - 1; i > index; i--)
            {
                if (tower.Remove(i, out Item item))
                {
                    item.Release();
                }
            }
        }
    }
}
