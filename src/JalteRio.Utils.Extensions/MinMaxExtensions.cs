/*
 * An inclusive range test: values equal to min or max count as inside.
 */
namespace JalteRio.Utils.Extensions
{
    public static class MinMaxExtensions
    {
        public static bool Between(float value, in MinMax range) => value >= range.min && value <= range.max;
    }
}
