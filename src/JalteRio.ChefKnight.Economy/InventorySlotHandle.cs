/*
 * A readonly struct cannot hold a ref field, so these handles reach an Inventory<ItemUnion>
 * through a raw pointer and keep a slot reference as inventory plus item. UnsafeResourceBankRef
 * takes the address with Unsafe.AsPointer and returns it as a ref again. The referenced inventory
 * must stay at a fixed address for as long as a handle is used.
 */
using System.Runtime.CompilerServices;
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight.Economy
{
    public readonly struct InventorySlotHandle
    {
        private readonly UnsafeResourceBankRef _inventory;
        public readonly ItemUnion item;
        
        public ref Inventory<ItemUnion> Inventory
        {
            get => ref Unsafe.AsRef<Inventory<ItemUnion>>(_inventory.Bank);
        }
        
        public InventorySlotHandle(UnsafeResourceBankRef inventory, ItemUnion item)
        {
            _inventory = inventory;
            this.item = item;
        }
        
        public InventorySlotHandle(ref Inventory<ItemUnion> bank, ItemUnion item) : 
            this(new UnsafeResourceBankRef(ref bank), item) { }

        /// <summary>
        /// True only when both the inventory reference and the item pass their own truth tests.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(in InventorySlotHandle handle) =>
            handle._inventory && handle.item;
    }

    public readonly unsafe struct UnsafeResourceBankRef
    {
        private readonly void* _bank;

        public ref Inventory<ItemUnion> Bank
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ref Unsafe.AsRef<Inventory<ItemUnion>>(_bank);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UnsafeResourceBankRef(ref Inventory<ItemUnion> bank) =>
            _bank = Unsafe.AsPointer(ref bank);

        /// <summary>
        /// The null test runs first and &amp;&amp; short-circuits, so a default ref is never
        /// dereferenced for the inventory's truth test.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator bool(UnsafeResourceBankRef unsafeRef) =>
            unsafeRef._bank != null && unsafeRef.Bank;
    }
}
