using System.Collections.Generic;
using UnityEngine;

namespace JalteRio.Utils.Outline
{
    /// <summary>Marks renderers to be outlined in its colour by the JumpFloodOutlineFeature while this component is enabled.</summary>
    public class JumpFloodOutlineTarget : MonoBehaviour
    {
        private static readonly List<JumpFloodOutlineTarget> _active = new();

        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Renderer[] _renderers;

        /// <summary>The enabled targets, that the outline pass draws.</summary>
        public static IReadOnlyList<JumpFloodOutlineTarget> Active => _active;

        public Color Color => _color;

        public IReadOnlyList<Renderer> Renderers => _renderers;

        private void Awake()
        {
            if (_renderers == null || _renderers.Length == 0)
                _renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void OnEnable() => _active.Add(this);

        private void OnDisable() => _active.Remove(this);
    }
}
