using System;

namespace VALRORIO.Utils
{
    /// <summary>
    /// Rounding and lengths that every machine computes alike, so a replay lands on the same cells.
    /// </summary>
    public static class BattleMath
    {
        /// <summary>
        /// Rounds to the nearest whole number, halves away from zero: 2.5 gives 3 and -2.5 gives -3.
        /// </summary>
        public static int SafeRound(float value)
        {
            return (int)Math.Round((double)value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Whole length of a vector of fake positions; the squares are summed as longs because
        /// they pass the int range.
        /// </summary>
        public static int LengthInt(int dx, int dy)
        {
            return (int)Math.Sqrt((long)dx * dx + (long)dy * dy);
        }
    }
}
