using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public struct ResourceNumberData
    {
        public Vector2 spawnPositionWorld;
        public string resourceText;
        public Sprite resourceIcon;
        public Color resourceColor;

        public ResourceNumberData(Vector3 transformPosition, int newDamageBoost, Sprite damageBoostIcon, Color white)
        {
            spawnPositionWorld = transformPosition;
            resourceText = newDamageBoost >= 0 ? $"+{newDamageBoost}" : newDamageBoost.ToString();
            resourceIcon = damageBoostIcon;
            resourceColor = white;
        }
    }
}
