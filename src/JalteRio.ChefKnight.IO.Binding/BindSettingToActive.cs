/*
 * Shows or hides the listed GameObjects and enables or disables the listed Behaviours so they
 * match a bool setting.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
    public class BindSettingToActive : BindSettingBool
    {
        [SerializeField] private GameObject[] _gameObjects;
        [SerializeField] private Behaviour[] _behaviours;
        protected override void Set(bool active)
        {
            Array.ForEach(_gameObjects, go => go.SetActive(active));
            Array.ForEach(_behaviours, b => b.enabled = active);
        }
    }
}
