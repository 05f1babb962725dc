/*
 * Declares one enum of effect recipes; no values are assigned, so each name's number follows its
 * position.
 */
namespace WaveStudio.Core.Effects;

/// <summary>The effect recipes the studio offers.</summary>
public enum EffectPreset
{
    Voice, Deesser, Leveler, LowCut, Dehum50, Dehum60, Telephone, Warm, Bright,
    Compressor, Limiter, Reverb, Hall, Cathedral, Echo, Chorus, Flanger, Distortion, Invert,
    AutoDenoise, ParametricEQ, GraphicEQ
}
