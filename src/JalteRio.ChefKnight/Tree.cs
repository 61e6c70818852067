/*
 * Stores a tree inside a ScriptableObject as one serialized array of nodes, each holding a value
 * and the index of its parent. NodeHandle pairs a tree with an index and is how callers read
 * values, parents and, through the Children extension, children. Iterating the tree yields one
 * handle per array index. Add appends a node under a parent, and Remove shifts later nodes down
 * and rewrites parent indices. Handles are positions, so after Remove a handle may name a
 * different node or none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class Tree<T> : ScriptableObject, IReadOnlyCollection<Tree<T>.NodeHandle>
    {
        [SerializeField] NodeInternal[] _nodes;

        public Enumerator GetEnumerator() => new(this);

        /// <summary>
        /// Out-of-range indices give NodeHandle.Invalid instead of throwing.
        /// </summary>
        public NodeHandle this[int index] =>
            IndexValid(index) ? new NodeHandle(this, index) : NodeHandle.Invalid;

        public int Count => _nodes.Length;

        public void Clear() => _nodes = Array.Empty<NodeInternal>();

        /// <summary>
        /// Only the parent's tree is checked and its index is stored as given, so a handle with the
        /// tree and index -1 adds a node whose Parent is Invalid.
        /// </summary>
        public static void Add(in NodeHandle parent, T value)
        {
            var tree = parent.tree;
            if (!tree)
                throw new ArgumentException("No tree.", nameof(parent));

            // Inserting at the end grows the array by one with nothing to shift, so no parent
            // indices change.
            tree.Insert(tree._nodes.Length);
            tree._nodes[^1] = new NodeInternal
            {
                value = value,
                parentIndex = parent.index
            };
        }

        void Insert(int index, int count = 1) => InsertRemove(index, count);

        public void Remove(int index, int count = 1) => InsertRemove(index, -count);

        /// <summary>
        /// Builds a resized array, copies the head before index, then the tail after the inserted
        /// gap or removed range, and finally renumbers parent indices.
        /// </summary>
        void InsertRemove(int index, int count)
        {
            if (count == 0) return;

            // Adding: count > 0.
            // Removing: count < 0.
            var copy = new NodeInternal[_nodes.Length + count];
            Copy(0, 0, index);
            var added = InsertRemoveInfo(index, count, out var startInsertRemove,
                out var startCopy, out var copyCount);
            Copy(startInsertRemove, startCopy, copyCount);
            _nodes = copy;

            // When nothing followed the affected range, renumbering is skipped.
            if (copyCount <= 0) return;
            FixIndices();

            bool Copy(int startSource, int startDestination, int length)
            {
                var doCopy = length > 0;
                if (length > 0) Array.Copy(_nodes, startSource, copy, startDestination, length);
                return doCopy;
            }

            void FixIndices()
            {
                // For a removal count is negative, so start is index plus the number removed; for
                // an insert start is int.MinValue and every parent at or after index shifts.
                var start = math.select(index - count, int.MinValue, added);
                for (var i = 0; i < _nodes.Length; i++)
                {
                    ref var parentIndex = ref _nodes[i].parentIndex;

                    // Example: removing 1 node at index 2 keeps parent 1, turns parent 2 into -1
                    // and parent 3 into 2.
                    if (parentIndex < index) continue;

                    if (parentIndex >= start)
                        parentIndex = parentIndex + count;
                    else
                        parentIndex = NodeHandle.Invalid.index;
                }
            }
        }

        bool InsertRemoveInfo(int index, int count, out int startInsertRemove,
            out int startCopy, out int copyCount)
        {
            var added = count > 0;
            var numItems = math.abs(count);
            // math.select(a, b, c) returns b when c is true. Removing 2 nodes at index 1 from 6
            // gives startInsertRemove 3, startCopy 1 and copyCount 3, so nodes 3 to 5 move to 1 to
            // 3.
            startInsertRemove = math.select(index + numItems, index, added);
            startCopy = math.select(index, index + numItems, added);
            copyCount = _nodes.Length - startInsertRemove;
            return added;
        }

        #region IReadOnlyCollection<NodeHandle>

        /// <summary>
        /// The unsigned cast turns negative indices into huge values, so one comparison checks both
        /// bounds.
        /// </summary>
        bool IndexValid(int index) => (uint)index < (uint)Count;
        IEnumerator<NodeHandle> IEnumerable<NodeHandle>.GetEnumerator() => new Enumerator(this);
        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

        #endregion

        public struct Enumerator : IEnumerator<NodeHandle>
        {
            readonly Tree<T> _tree;
            int _index;

            public Enumerator(Tree<T> tree)
            {
                _tree = tree;
                _index = -1;
            }

            public readonly NodeHandle Current => _tree[_index];
            readonly object IEnumerator.Current => Current;

            public readonly void Dispose()
            {
            }

            /// <summary>
            /// Starts at -1, so the first MoveNext lands on index 0.
            /// </summary>
            public bool MoveNext() => _tree.IndexValid(++_index);

            public void Reset() => _index = -1;
        }

        public readonly struct NodeHandle : IEquatable<NodeHandle>
        {
            public readonly Tree<T> tree;
            public readonly int index;

            public static NodeHandle Invalid => new(null, -1);

            /// <summary>
            /// Returns a ref into the current array. Add and Remove replace the array, so a ref
            /// taken before them still points at the old copy.
            /// </summary>
            internal ref NodeInternal NodeInternal
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => ref tree._nodes[index];
            }

            public ref T Value
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => ref NodeInternal.value;
            }

            public NodeHandle Parent
            {
                get
                {
                    // A root's parentIndex of -1 fails the indexer's range check and yields
                    // Invalid.
                    if (this)
                    {
                        var parent = tree[NodeInternal.parentIndex];
                        return parent ? parent : Invalid;
                    }

                    return Invalid;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public NodeHandle(Tree<T> tree, int index)
            {
                this.tree = tree;
                this.index = index;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override string ToString() =>
                !this ? "Invalid NodeHandle." : $"{tree.name}:{index}";

            #region Comparison

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool Equals(NodeHandle other) => tree == other.tree && index == other.index;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool Equals(object obj) => obj is NodeHandle other && Equals(other);

            /// <summary>
            /// A tree that evaluates false, such as a destroyed one, hashes as 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override int GetHashCode() => HashCode.Combine(tree ? tree.GetHashCode() : 0, index);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator ==(in NodeHandle lhs, in NodeHandle rhs) => lhs.Equals(rhs);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static bool operator !=(in NodeHandle lhs, in NodeHandle rhs) => !lhs.Equals(rhs);

            #endregion

            #region Converters

            /// <summary>
            /// A handle is true only while its tree exists and its index is inside the current
            /// array.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static implicit operator bool(in NodeHandle handle) =>
                handle.tree && handle.tree.IndexValid(handle.index);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static implicit operator int(in NodeHandle handle) => handle.index;

            #endregion
        }

        [Serializable]
        internal struct NodeInternal
        {
            public T value;
            public int parentIndex;
        }
    }

    public static class TreeExtensions
    {
        public static IEnumerable<Tree<T>.NodeHandle> Children<T>(this Tree<T>.NodeHandle node)
        {
            // Scans every node and compares its Parent with node, so each call costs one pass over
            // the whole tree.
            for (var i = 0; i < node.tree.Count; i++)
            {
                var child = node.tree[i];
                if (child.Parent.Equals(node)) yield return child;
            }
        }
    }
}
