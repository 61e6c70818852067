/*
 * Receives a knockback of a given amount along a 2D direction.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public interface IKnockbackAble
    {
        void TakeKnockback(float amount, Vector2 direction);
    }
}
