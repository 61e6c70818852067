using JalteRio.ChefKnight.Progression;
using UnityEngine;

namespace JalteRio.ChefKnight.UI.SkillTree
{
    /// <summary>
    /// Describes how to draw the arrow pointing <b>into</b> a child slot from its parent.
    /// Direction is derived from the parent and child transform positions at layout time.
    /// </summary>
    public readonly struct ParentArrowViewData
    {
        public readonly Transform parent;
        public readonly Transform child;
        public readonly SkillConnectionShape connectionShape;

        /// <summary>
        /// Holds transforms rather than positions, so the arrow follows wherever both transforms
        /// are when layout reads them.
        /// </summary>
        public ParentArrowViewData(Transform parent, Transform child, SkillConnectionShape connectionShape)
        {
            this.parent = parent;
            this.child = child;
            this.connectionShape = connectionShape;
        }
    }
}
