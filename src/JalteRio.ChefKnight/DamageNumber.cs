/*
 * Shows a damage value as a whole compact number in the given color, and hands itself back to the
 * spawner singleton when released.
 */
using TMPro;

namespace JalteRio.ChefKnight
{
    public class DamageNumber : FloatingNumber
    {
        public void SetProperties(uint damage, UnityEngine.Color color)
        {
            _text.text = CombatNumberFormatter.FormatWhole(damage);
            _text.color = color;
        }

        public override void ReleaseNumber()
        {
            DamageNumberSpawner.Instance.ReleaseNumber(this);
        }
    }
}
