/*
 * Holds one popup's spawn position, signed amount text, icon and color for
 * BuffNumbersSpawner.ShowNumbers.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public struct ResourceNumberData
    {
        public Vector2 spawnPositionWorld;
        public string resourceText;
        public Sprite resourceIcon;
        public Color resourceColor;

        public ResourceNumberData(Vector3 transformPosition, int amount, Sprite icon, Color color)
        {
            // Dropping to Vector2 discards the z component.
            spawnPositionWorld = transformPosition;
            // 5 becomes "+5", 0 becomes "+0", and -3 stays "-3".
            resourceText = amount >= 0 ? $"+{amount}" : amount.ToString();
            resourceIcon = icon;
            resourceColor = color;
        }
    }
}
