/*
 * Clamps an integer into the inclusive range min to max; Clamp(12, 0, 10) returns 10.
 */
namespace Play
{
    internal static class CompatMath
    {
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
