using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.Utils.Outline
{
    /// <summary>Marks renderers to be outlined in its colour by the JumpFloodOutlineFeature while this component is enabled.</summary>
    public class JumpFloodOutlineTarget : MonoBehaviour
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Renderer[] _renderers;

        public IReadOnlyList<Renderer> Renderers => _renderers;

        private void Awake()
        {
            if (_renderers == null || _renderers.Length == 0)
                _renderers = GetComponentsInChildren<Renderer>(true);
        }
    }
}
