namespace WaveStudio.Core.Audio;

/// <summary>How the input monitor receives the signal while recording.</summary>
public enum MonitorRoute
{
    /// <summary>The monitor shares the record engine.</summary>
    RecordEngine,

    /// <summary>The monitor runs on its own engine.</summary>
    SeparateEngine
}
