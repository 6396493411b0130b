/*
 * Stand-in for BitOperations.Log2, which neither net48 nor Polyfill's BitOperations has: only the
 * overload Chunker calls.
 */
namespace System.Numerics;

internal static class BitOperationsLog2
{
    extension(BitOperations)
    {
        /// <summary>The index of the highest set bit; 0 for 0, as .NET gives.</summary>
        public static int Log2(uint value)
        {
            var log = 0;
            while ((value >>= 1) != 0) log++;
            return log;
        }
    }
}
