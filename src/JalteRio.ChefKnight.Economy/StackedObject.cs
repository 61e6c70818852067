/*
 * Pairs an object with a count of stacks, such as an amount of gold in a cost.
 */
using System;

namespace JalteRio.ChefKnight.Economy
{
    [Serializable]
    public struct StackedObject<T>
    {
        public T obj;
        public ulong stacks;

        public StackedObject(T obj, ulong stacks)
        {
            this.obj = obj;
            this.stacks = stacks;
        }

        /// <summary>
        /// Converts implicitly to the object alone, dropping the count.
        /// </summary>
        public static implicit operator T(StackedObject<T> stackedObject) => stackedObject.obj;
    }
}
