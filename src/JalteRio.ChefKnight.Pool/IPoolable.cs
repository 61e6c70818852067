/*
 * Pooled components expose their pool handle by reference and an active flag.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Pool
{
    public interface IPoolable<T> where T : Component, IPoolable<T>
    {
        ref MultiPool<T>.Handle Pool { get; }
        bool IsActive { get; set; }
    }
}
