/*
 * Extension helpers that add, take and find stacks in an Inventory and total its entries, reading
 * it through the StackedObject span it converts to. Predicate removal finds an index with
 * FindExisting, then goes through TryTake by index to TryTake by item, which does the subtraction
 * through the inventory indexer. A not-found result of -1 makes the index path return false rather
 * than throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalteRio.ChefKnight.Economy
{
    public static class InventoryManagement
    {
        public static bool TryAdd<TItem>(this Inventory<TItem> inventory, TItem item, ulong stacks)
        {
            // Adding zero stacks reports failure and leaves the inventory unchanged, unlike taking
            // zero, which succeeds.
            if (stacks == 0) return false;

            inventory[item] += stacks;
            return true;
        }
        public static bool TryAdd<TItem>(this Inventory<TItem> inventory, StackedObject<TItem> item) => 
            TryAdd(inventory, item, item.stacks);
        
        public static bool TryRemove<TItem>(this Inventory<TItem> inventory, int index, ulong stacks) => 
            TryTake(inventory, index, stacks, out _);
        
        /// <summary>
        /// A predicate that matches nothing yields -1, which TryTake by index rejects, so the call
        /// returns false.
        /// </summary>
        public static bool TryRemove<TItem, TState>(this Inventory<TItem> inventory, TState state, Func<StackedObject<TItem>, TState, bool> predicate, ulong stacks) => 
            TryRemove(inventory, FindExisting<TItem, TState>(inventory, state, predicate), stacks);
        
        public static bool TryTake<TItem>(this Inventory<TItem> inventory, TItem item, ulong stacks, out StackedObject<TItem> taken)
        {
            // Fails without changing anything when fewer stacks are held than asked, and taken
            // then carries the item with 0 stacks; asking for 0 never fails because a ulong is
            // never below 0.
            if (inventory[item] < stacks)
            {
                taken = new StackedObject<TItem>(item, 0UL);
                return false;
            }
            
            inventory[item] -= stacks;
            taken = new StackedObject<TItem>(item, stacks);
            return true;
        }
        public static bool TryTake<TItem>(this Inventory<TItem> inventory, int index, ulong stacks, out StackedObject<TItem> taken)
        {
            // The unsigned cast folds the negative check into the bound check: -1 becomes
            // 4294967295, which is above any int Count, so negative and too-large indices both
            // fail with a default taken.
            if ((uint)index >= (uint)inventory.Count)
            {
                taken = default;
                return false;
            }

            // Reads the item at the slot and delegates to the item overload, which subtracts
            // through the inventory's item indexer.
            return TryTake(inventory, inventory.AsReadOnly()[index].obj, stacks, out taken);
        }
        public static int FindExisting<TItem>(this ReadOnlySpan<StackedObject<TItem>> inventory, TItem item)
        {
            for (var i = 0; i < inventory.Length; i++)
                if (EqualityComparer<TItem>.Default.Equals(inventory[i].obj, item))
                    return i; // Found existing resource → found at i
            return -1; // Resource not found!
        }
        public static bool Contains<TItem>(this ReadOnlySpan<StackedObject<TItem>> inventory, TItem item)
        {
            // Only the first entry equal to item is examined, and an entry held with zero stacks
            // counts as absent.
            var index = inventory.FindExisting<TItem>(item);
            return 
                (uint)index < inventory.Length && // Found existing resource → found at i and i < length
                inventory[index].stacks > 0; // If there are stacks, there is existence
        }
        /// <summary>
        /// Returns the first index the predicate accepts; state is passed in so the predicate need
        /// not capture variables.
        /// </summary>
        public static int FindExisting<TItem, TState>(this ReadOnlySpan<StackedObject<TItem>> inventory, TState state, Func<StackedObject<TItem>, TState, bool> predicate)
        {
            for (var i = 0; i < inventory.Length; i++)
                if (predicate(inventory[i], state))
                    return i; // Found existing resource → found at i
            return -1; // Resource not found!
        }
        public static ulong Sum<TItem>(this ReadOnlySpan<StackedObject<TItem>> inventory, Func<StackedObject<TItem>, ulong> selector)
        {
            var result = 0UL;
            foreach (var item in inventory) 
                result += selector(item);
            return result;
        }
        public static ulong Sum<TItem, TState>(this ReadOnlySpan<StackedObject<TItem>> inventory, TState state, Func<StackedObject<TItem>, TState, ulong> selector)
        {
            var result = 0UL;
            foreach (var item in inventory) 
                result += selector(item, state);
            return result;
        }
        
        /// <summary>
        /// Relies on Inventory's implicit conversion to a span and takes the inventory by readonly
        /// reference.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ReadOnlySpan<StackedObject<TItem>> AsReadOnly<TItem>(this in Inventory<TItem> inventory) =>
            inventory;
    }
}
