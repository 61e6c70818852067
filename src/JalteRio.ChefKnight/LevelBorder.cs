/*
 * Holds the level's rectangular border in world units, exposes the last instance to run Awake, and
 * draws the rectangle as a yellow outline when selected in the editor. An extension turns the
 * rectangle into Bounds for ray tests.
 */
using System.Runtime.CompilerServices;
using JalteRio.Utils;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public partial class LevelBorder : MonoBehaviour
    {
        public static LevelBorder Instance { get; private set; }

        [SerializeField] private Rect _border;

        public Rect Border => _border;

        /// <summary>
        /// The Bounds has zero depth and sits at z = 0, since the Rect center carries no z.
        /// </summary>
        public Bounds GetBounds() => new(_border.center, new Vector3(_border.width, _border.height));

        private void Awake()
        {
            Instance = this;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(new Vector3(_border.xMin, _border.yMin), new Vector3(_border.xMax, _border.yMin));
            Gizmos.DrawLine(new Vector3(_border.xMax, _border.yMin), new Vector3(_border.xMax, _border.yMax));
            Gizmos.DrawLine(new Vector3(_border.xMax, _border.yMax), new Vector3(_border.xMin, _border.yMax));
            Gizmos.DrawLine(new Vector3(_border.xMin, _border.yMax), new Vector3(_border.xMin, _border.yMin));
        }
    }

    public static partial class LevelBorderExtensions
    {
        /// <summary>
        /// Delegates to Bounds.IntersectRay, which writes the hit distance along the ray into
        /// distance.
        /// </summary>
        public static bool IntersectRay(this LevelBorder levelBorder, in Ray ray, out float distance)
        {
            return levelBorder.GetBounds().IntersectRay(ray, out distance);
        }
    }
}
