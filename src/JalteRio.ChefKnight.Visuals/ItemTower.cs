/*
 * Keeps an ordered list of item visuals stacked under one parent transform, with index 0 at the
 * bottom. The list is exposed as a read-only list and as a span of entries that can be edited in
 * place. Each added item is placed by index and given a sorting order one above the item beneath
 * it. Each entry carries spacing and spring velocity that other components update every frame
 * through the span. Most accessors first prune entries whose item is destroyed, inactive or moved
 * to another parent, so the list lazily follows items that are released or reparented elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalteRio.ChefKnight.Pool;
using JalteRio.Utils.Extensions;
using LitMotion;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight.Visuals
{
    public class ItemTower : MonoBehaviour, IReadOnlyList<ItemTower.Entry>
    {
        [SerializeField] private Item _itemPrefab;
        [SerializeField] private Transform _parent;
        [SerializeField] private Transform _table;
        [SerializeField] private float _spacing = 0.6f;
        [SerializeField] private int _sortingLayer;
        [SerializeField, FormerlySerializedAs("sortingIndex")] private short _sortingIndex = 10;
        /// <summary>
        /// Created lazily with capacity 256 through ItemTowerQueue. Remove(int) and
        /// CleanupInvalidEntries read the field directly and treat null as empty.
        /// </summary>
        private List<Entry> _itemTowerQueue;
        /// <summary>
        /// Handle of the table's squash-and-stretch sequence. It is kept here so a new landing can
        /// cancel the one still running.
        /// </summary>
        public MotionHandle tableMotion;

        public Transform Parent => _parent;

        public Transform Table => _table;

        public float Spacing => _spacing;

        public int Count
        {
            get
            {
                CleanupInvalidEntries();
                return ItemTowerQueue.Count;
            }
        }

        public int SortingLayer => _sortingLayer;

        /// <summary>
        /// Returns the entry by reference after pruning. The explicit interface indexer below
        /// returns a struct copy and does not prune.
        /// </summary>
        public ref Entry this[int index] => ref AsSpan()[index];

        Entry IReadOnlyList<Entry>.this[int index] => ItemTowerQueue[index];

        private List<Entry> ItemTowerQueue => _itemTowerQueue ??= new List<Entry>(256);

        private void Awake()
        {
            // Touches the property so the list exists from Awake on.
            _ = ItemTowerQueue;
        }

        /// <summary>
        /// Calls Release on every stored item and then empties the list, without pruning first.
        /// </summary>
        public void Clear()
        {
            foreach (Entry entry in ItemTowerQueue)
            {
                entry.item.Release();
            }

            ItemTowerQueue.Clear();
        }

        public void Add(Item item, int index = -1)
        {
            CleanupInvalidEntries();
            // A negative index means append: math.select picks Count when index < 0, so Add(item)
            // on a three-entry tower inserts at 3.
            index = math.select(index, ItemTowerQueue.Count, index < 0);

            Entry entry = item;
            entry.item.transform.SetParent(_parent);

            // Initial local y is index × spacing × the prefab's local y scale; index 2, spacing
            // 0.6 and scale 1 give 1.2.
            entry.item.transform.SetLocalPositionAndRotation(new Vector2(0, _spacing * index * _itemPrefab.transform.localScale.y), Quaternion.identity);
            // The bottom entry starts with zero spacing so it sits on the parent, while every
            // other entry starts at the full gap.
            entry.spacing = math.select(0, _spacing, index != 0);

            ItemTowerQueue.Insert(index, entry);

            item.Renderer.sortingLayerID = _sortingLayer;
            // The sorting order is one above the item below, or _sortingIndex for the bottom item,
            // so higher items draw on top.
            item.Renderer.sortingOrder = GetSortingOrder();
            return;

            int GetSortingOrder()
            {
                return index > 0 ? ItemTowerQueue[index - 1].item.Renderer.sortingOrder + 1 : _sortingIndex;
            }
        }

        public bool Remove(int index, out Item item)
        {
            CleanupInvalidEntries();

            // The unsigned casts reject negative indices and indices past the end in one test.
            if (_itemTowerQueue.NullOrEmpty() || (uint)index >= (uint)_itemTowerQueue.Count)
            {
                item = null;
                return false;
            }

            Entry entry = _itemTowerQueue[index];
            // Hands the item back to the caller without releasing or reparenting it.
            item = entry;
            _itemTowerQueue.RemoveAt(index);

            return true;
        }

        public bool Remove(Item item)
        {
            CleanupInvalidEntries();
            for (int i = 0; i < ItemTowerQueue.Count; i++)
            {
                // Only the first matching entry is removed.
                if (ItemTowerQueue[i].item != item) continue;
                ItemTowerQueue.RemoveAt(i);
                return true;
            }

            return false;
        }

        public Span<Entry> AsSpan()
        {
            CleanupInvalidEntries();
            return ItemTowerQueue.AsSpan();
        }

        private void CleanupInvalidEntries()
        {
            if (_itemTowerQueue.NullOrEmpty())
            {
                return;
            }

            for (var i = _itemTowerQueue.Count - 1; i >= 0; i--)
            {
                Item item = _itemTowerQueue[i].item;
                // Iterating backwards keeps the remaining indices valid while entries are removed.
                if (!item || !item.IsActive || item.transform.parent != _parent)
                {
                    _itemTowerQueue.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The public span enumerator lets foreach (ref Entry e in tower) edit entries in place, as
        /// ItemTowerSpacer and ItemTowerSpring do.
        /// </summary>
        public Span<Entry>.Enumerator GetEnumerator()
        {
            return AsSpan().GetEnumerator();
        }

        IEnumerator<Entry> IEnumerable<Entry>.GetEnumerator()
        {
            return ItemTowerQueue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ItemTowerQueue.GetEnumerator();
        }

        /// <summary>
        /// Per-item state stored in the tower. It converts implicitly to and from Item, so an Item
        /// passed where an Entry is expected starts with zero spacing and velocity.
        /// </summary>
        public struct Entry
        {
            public Item item;
            public float springVelocity;
            public float spacing;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static implicit operator Item(in Entry entry)
            {
                return entry.item;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static implicit operator Entry(Item item)
            {
                return new Entry {item = item};
            }
        }
    }
}
