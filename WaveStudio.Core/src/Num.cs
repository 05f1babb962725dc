namespace WaveStudio.Core;

/// <summary>Rounding as the editor shows and counts: halves away from zero.</summary>
public static class Num
{
    public static double Rounded(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    public static int RoundToInt(double value) => (int)Rounded(value);
}

/// <summary>The fixed rates of the engine.</summary>
public static class SampleRate
{
    /// <summary>The mix rate, in Hz.</summary>
    public const int Mix = AudioData.SampleRate;
}

/// <summary>Limits of a clip.</summary>
public static class AudioMath
{
    /// <summary>The longest clip, in seconds.</summary>
    public const double MaximumSeconds = 480;
    public const int MaximumFrames = (int)(MaximumSeconds * SampleRate.Mix);
}
