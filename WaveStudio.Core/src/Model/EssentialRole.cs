namespace WaveStudio.Core.Model;

/// <summary>The repair and enhancement roles of the Essential Sound panel.</summary>
public enum EssentialRole
{
    /// <summary>Noise reduction.</summary>
    Denoise,

    /// <summary>Low-frequency rumble.</summary>
    Rumble,

    /// <summary>Electrical hum.</summary>
    Hum,

    /// <summary>Sibilance.</summary>
    Deess,

    /// <summary>Level dynamics.</summary>
    Dynamics,

    /// <summary>Tonal balance.</summary>
    Eq,

    /// <summary>Enhancement.</summary>
    Enhance,

    /// <summary>Reverb.</summary>
    Reverb
}
