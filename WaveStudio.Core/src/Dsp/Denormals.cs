using System.Runtime.CompilerServices;

namespace WaveStudio.Core.Dsp;

// The offset must be inserted into the feedback/output expression. If it were
// removed by the compiler or real-time audio code, recursive filters could again
// decay into denormal arithmetic.
internal static class Denormals
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Flush(float value) => value + 1.0E-20f - 1.0E-20f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Flush(double value) => value + 1.0E-200 - 1.0E-200;
}
