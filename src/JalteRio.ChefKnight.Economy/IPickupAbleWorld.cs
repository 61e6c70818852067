/*
 * A pickup that also exposes its 2D collider in the world.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    public interface IPickupAbleWorld : IPickupAble
    {
        Collider2D Collider { get; }
    }
}
