namespace WaveStudio.Core.Studio;

/// <summary>The options of the Essential Sound panel.</summary>
public enum EssentialOption
{
    /// <summary>
    /// Panorama has no EssentialRole counterpart, so the two enums cannot map one-to-one.
    /// </summary>
    ReduceNoise, ReduceRumble, RemoveHum, Deess, Dynamics, Eq, Enhance, Reverb, Panorama
}
