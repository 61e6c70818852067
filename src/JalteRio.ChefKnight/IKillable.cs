using UnityEngine.Events;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// OnDeathStatic is one shared delegate, and a plain assignment replaces every subscriber.
    /// </summary>
    public interface IKillable
    {
        // Raised by every killable on death; fields, not events, so implementers can invoke it.
        static UnityAction<IKillable> OnDeathStatic;

        event UnityAction AboutToDie;
        event UnityAction<IKillable> OnDeath;
    }
}
