/*
 * Exposes a world-space Canvas through a static Instance that the most recently awakened component
 * overwrites.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    [RequireComponent(typeof(Canvas))]
    public class WorldSpaceUI : MonoBehaviour
    {
        public static WorldSpaceUI Instance { get; private set; }
        
        [field: SerializeField] public Canvas Canvas { get; private set; }
        
        void Awake()
        {
             Instance = this;
        }
        
    }
}
