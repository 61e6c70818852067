/*
 * Gives the listed renderers one shared runtime copy of the material, so they change together
 * without touching the asset, then removes itself. The early execution order makes this run before
 * default-order Awake calls.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [DefaultExecutionOrder(-100)]
    public class SetSharedMaterial : MonoBehaviour
    {
        [SerializeField] Renderer[] _renderers;
        [SerializeField] Material _sharedMaterial;

        void Awake()
        {
            if (_sharedMaterial && _renderers.Length != 0)
            {
                _sharedMaterial = new Material(_sharedMaterial);
                foreach (var renderer in _renderers)
                    renderer.sharedMaterial = _sharedMaterial;
            }

            Destroy(this);
        }
    }
}
