/*
 * Compares doubles with a tolerance: two values are equal when they differ by at most
 * RevitShared.Tolerance, and the strict comparisons leave out that band. With tolerance t, for
 * example, a = b + t/2 counts as equal to b but neither less nor greater, while the "or almost
 * equal" forms accept it.
 */
using System;

namespace AnalyticalAutomation
{
    /// <summary>
    /// Comparisons of numbers that treat values closer than the project's tolerance as equal.
    /// </summary>
    internal static class MathComparisonUtils
    {
        public static bool IsAlmostEqual(this double a, double b)
        {
            return Math.Abs(a - b) <= RevitShared.Tolerance;
        }

        public static bool IsAlmostZero(this double a)
        {
            return IsAlmostEqual(a, 0);
        }

        public static bool IsLessThan(this double a, double b)
        {
            // The second test stops a difference within the tolerance from counting as strictly
            // less.
            return a < b && !IsAlmostEqual(a, b);
        }

        public static bool IsGreaterThan(this double a, double b)
        {
            return a > b && !IsAlmostEqual(a, b);
        }

        public static bool IsLessThanOrAlmostEqual(this double a, double b)
        {
            return a < b || IsAlmostEqual(a, b);
        }

        public static bool IsGreaterThanOrAlmostEqual(this double a, double b)
        {
            return a > b || IsAlmostEqual(a, b);
        }
    }
}
