using WaveStudio.Core;

namespace WaveStudio.Platform.Windows;

/// <summary>Values the backend shares with the studio.</summary>
internal static class Constants
{
    /// <summary>The studio's rate: programmes arrive and recordings are handed back at it.</summary>
    public const int SampleRate = AudioData.SampleRate;
}
