using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.Utils.Outline
{
    // Marks renderers to be outlined by the JumpFloodOutlineFeature while this component is enabled.
    public class JumpFloodOutlineTarget : MonoBehaviour
    {
        [SerializeField] private Renderer[] _renderers;

        /// <summary>
        /// Hands out the serialized array itself, without a copy.
        /// </summary>
        public IReadOnlyList<Renderer> Renderers => _renderers;
    }
}
