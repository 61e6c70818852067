/*
 * Sets the active flag of each listed render Volume component to follow a bool setting.
 */
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalteRio.ChefKnight.IO.Binding
{
    public class BindSettingToVolumeActive : BindSettingBool
    {
        [SerializeField] private VolumeComponent[] _components;
        protected override void Set(bool active) => _components.ForEach(active, (a, c) => c.active = a);
    }
}
