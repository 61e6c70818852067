/*
 * An asset that holds a food appear animation's settings: a target scale, a duration, and separate
 * eases for scaling up and scaling down, kept in one private serialized field.
 */
using LitMotion;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    [CreateAssetMenu(menuName = "FoodAppearAnimation", fileName = "NewFoodAppearAnimation", order = 0)]
    public class FoodItemAnimationConfig : ScriptableObject
    {
        [System.Serializable]
        public struct Animation 
        {
            public float scale;
            public float duration;
            public Ease easeScaleup;
            public Ease easeScaleDown;
        }

        [SerializeField] Animation _animation;
    }
}
