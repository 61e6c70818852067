using JalteRio.Utils.Collections;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class Physics2DExtensions
    {
        // The colliders overlapping the circle, in a pooled list to dispose after use.
        public static PooledListHandle<Collider2D> OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter)
        {
            var results = PooledListHandle<Collider2D>.Rent();
            Physics2D.OverlapCircle(point, radius, contactFilter, results);
            // The caller owns the handle and must dispose it to return the list to the pool.
            return results;
        }
    }
}
