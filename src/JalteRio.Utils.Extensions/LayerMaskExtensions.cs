/*
 * Tests a layer's bit in the mask; for example, layer 3 checks the value 8.
 */
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class LayerMaskExtensions
    {
        public static bool Contains(this LayerMask mask, int layer) => (mask.value & (1 << layer)) != 0;
    }
}
