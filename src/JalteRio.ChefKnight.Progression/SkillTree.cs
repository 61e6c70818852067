/*
 * A tree of Skill nodes, made creatable as a Unity asset.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Progression
{
    [CreateAssetMenu]
    public class SkillTree : Tree<Skill>
    {
    }
}
