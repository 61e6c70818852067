/*
 * On Awake, gives every listed renderer a single copy of the first renderer's shared material,
 * then removes this component. It also removes itself early when the list, its first entry or that
 * material is missing.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class SetCommonMaterial : MonoBehaviour
    {
        [SerializeField]
        private Renderer[] _renderers;

        private void Awake()
        {
            if (_renderers == null || _renderers.Length == 0 || _renderers[0] == null)
            {
                Destroy(this);
                return;
            }
            
            var sharedMat = _renderers[0].sharedMaterial;
            if (sharedMat == null)
            {
                Destroy(this);
                return;
            }
            
            // Copying leaves the original material asset unchanged for other users, while edits to
            // the copy reach the whole group.
            var newMat = new Material(sharedMat);
            
            foreach (var rend in _renderers)
            {
                if (rend != null)
                {
                    // Null entries are skipped, so gaps in the list are tolerated.
                    rend.sharedMaterial = newMat;
                }
            }

            Destroy(this);
        }
    }
}
