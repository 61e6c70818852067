namespace JalteRio.Utils.Extensions
{
    public static class MinMaxExtensions
    {
        /// <summary>True when value lies in the range, bounds included.</summary>
        public static bool Between(float value, in MinMax range) => value >= range.min && value <= range.max;
    }
}
