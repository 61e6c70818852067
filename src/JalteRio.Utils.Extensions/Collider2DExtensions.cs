using JalteRio.Utils.Collections;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class Collider2DExtensions
    {
        // The colliders overlapping this one, in a pooled list to dispose after use.
        public static PooledListHandle<Collider2D> Overlap(this Collider2D collider, ContactFilter2D contactFilter)
        {
            var results = PooledListHandle<Collider2D>.Rent();
            collider.Overlap(contactFilter, results);
            // The caller owns the handle and must dispose it, or the list never goes back to the
            // pool.
            return results;
        }
    }
}
