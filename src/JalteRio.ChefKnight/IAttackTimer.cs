/*
 * Exposes an attack's running timer and its total duration.
 */
namespace JalteRio.ChefKnight
{
    public interface IAttackTimer
    {
        float CurrentTimer { get; }
        float TotalTime { get; }
    }
}
