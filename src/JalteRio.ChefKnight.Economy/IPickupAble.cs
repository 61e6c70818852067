/*
 * Contract for something that can be picked up: a grabbed flag, a pickup action and a
 * sorting-layer switch.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.Economy
{
    public interface IPickupAble
    {
        public enum SortingLayer
        {
            Environment,
            VFX
        }

        bool Grabbed { get; set; }
        GameObject gameObject { get; }
        Transform transform { get; }

        void Pickup();
        void SetLayer(SortingLayer layer);
    }
}
