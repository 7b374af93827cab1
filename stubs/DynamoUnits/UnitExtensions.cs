// Stand-in for Dynamo's DynamoUnits library: tolerant comparison of numbers.
using System;

namespace DynamoUnits
{
    public static class UnitExtensions
    {
        /// <summary>True when the two values differ by no more than the tolerance.</summary>
        public static bool AlmostEquals(this double value, double other, double tolerance)
        {
            return Math.Abs(value - other) <= tolerance;
        }
    }
}
