/*
 * Keeps a list of item and count pairs, addressed by item or by list position, and raises
 * InventoryChanged when a count is set through the item indexer. Setting a count to zero removes
 * the entry rather than storing it. A default struct has no list, and the bool and span
 * conversions account for that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Serialization;

namespace JalteRio.ChefKnight.Economy
{
    [Serializable]
    public struct Inventory<TItem> : IEnumerable<StackedObject<TItem>>
    {
        [SerializeField, FormerlySerializedAs("items")]
        private List<StackedObject<TItem>> _items;

        public event UnityEngine.Events.UnityAction<TItem, ulong> InventoryChanged;

        /// <summary>
        /// New inventories start with room for 32 entries.
        /// </summary>
        public Inventory() : this(32) { }
        public Inventory(int capacity)
        {
            _items = new List<StackedObject<TItem>>(capacity);

            InventoryChanged = null;
        }
        /// <summary>
        /// Copies the entries into a new list but not the other inventory's listeners.
        /// </summary>
        public Inventory(Inventory<TItem> other)
        {
            _items = new List<StackedObject<TItem>>(other._items);

            InventoryChanged = null;
        }

        public readonly bool Empty
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.AsReadOnly().IsEmpty;
        }
        public readonly int Count => this.AsReadOnly().Length;

        public readonly ulong this[TItem item]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this[InventoryManagement.FindExisting(this, item)];
            set
            {
                int index = InventoryManagement.FindExisting(this, item);

                // The unsigned cast makes negative indices fail the same bound check, so -1 and
                // past-the-end both mean absent.
                if ((uint)index >= (uint)Count)
                {
                    // Setting zero on an absent item changes nothing and raises no event.
                    if (value == 0)
                    {
                        return;
                    }

                    _items.Add(new StackedObject<TItem>(item, value));
                }
                else if (value == 0)
                {
                    // Removal shifts later entries down, so saved positions past this one go
                    // stale.
                    _items.RemoveAt(index);
                }
                else
                {
                    _items.AsSpan()[index].stacks = value;
                }

                // Listeners get the item and its new count, 0 after a removal.
                InventoryChanged?.Invoke(item, value);
            }
        }
        public readonly ulong this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((uint)index >= (uint)Count)
                {
                    return 0;
                }

                return _items[index].stacks;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Clear()
        {
            // Empties the list without raising InventoryChanged.
            _items.Clear();
        }
        public readonly IEnumerator<StackedObject<TItem>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        readonly IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator ReadOnlySpan<StackedObject<TItem>>(in Inventory<TItem> inventory)
        {
            if (inventory._items == null)
            {
                return ReadOnlySpan<StackedObject<TItem>>.Empty;
            }

            return inventory._items.AsSpan();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(in Inventory<TItem> inventory)
        {
            // True once a list exists; default(Inventory<TItem>) has none.
            return inventory._items != null;
        }
    }
}
