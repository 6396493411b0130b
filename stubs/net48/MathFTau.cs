/*
 * Stand-in for MathF.Tau, which neither net48 nor Polyfill's MathF has: a full turn in radians.
 */
namespace System;

internal static class MathFTau
{
    extension(MathF)
    {
        public static float Tau => 6.28318548f;
    }
}
