/*
 * Switches GameObjects and Behaviours on or off by comparing a float setting against a threshold.
 */
using System;
using UnityEngine;

namespace JalteRio.ChefKnight.IO.Binding
{
	public class BindFloatSettingToActive : BindSettingFloat
	{
		[SerializeField] private GameObject[] _gameObjects;
		[SerializeField] private Behaviour[] _behaviours;
		[SerializeField] private float _threshold;
		/// <summary>
		/// The comparison is strict: with a threshold of 0.5, a value of 0.5 switches everything
		/// off and 0.51 switches it on.
		/// </summary>
		protected override void Set(float value) => SetActive(value > _threshold);
		private void SetActive(bool active)
		{
			Array.ForEach(_gameObjects, go => go.SetActive(active));
			Array.ForEach(_behaviours, b => b.enabled = active);
		}
    }
}
