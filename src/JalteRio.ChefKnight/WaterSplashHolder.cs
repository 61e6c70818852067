/*
 * Keeps the first instance as a static singleton and caches its nearest parent Canvas; any later
 * instance destroys its own GameObject.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class WaterSplashHolder : MonoBehaviour
    {
        public static WaterSplashHolder Instance { get; private set; }
        public Canvas ParentCanvas { get; private set; }

        private void Awake()
        {
            if (!Instance)
            {
                Instance = this;
                ParentCanvas = transform.GetComponentInParent<Canvas>();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
