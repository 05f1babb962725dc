namespace WaveStudio.Core.IO;

/// <summary>
/// A process-wide static property with no synchronisation; callers must handle null.
/// </summary>
public static class AudioCodecs
{
    /// Текущий внешний бэкенд энкода/декода; null — не задан.
    public static IAudioCodecs? Current { get; set; }
}
