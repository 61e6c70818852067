/*
 * Immutable record of one health change: health before and after, maximum health, amount dealt and
 * whether the hit was critical, letting handlers tell full, damaged and dead states apart.
 */
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public readonly struct DamageTakenEvent
    {
        public DamageTakenEvent(float previous, float current, float max, float amountDealt, bool isCritical = false)
        {
            this.previous = previous;
            this.current = current;
            this.max = max;
            this.amountDealt = amountDealt;
            this.isCritical = isCritical;
        }

        public readonly float previous;
        public readonly float current;
        public readonly float max;
        public readonly float amountDealt;
        public readonly bool isCritical;
    }
}
