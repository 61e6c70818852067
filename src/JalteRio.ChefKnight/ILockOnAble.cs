/*
 * Targets that record the last time they were locked onto.
 */
namespace JalteRio.ChefKnight
{
    public interface ILockOnAble
    {
        float LastLockOnTime { get; set; }
    }
}
