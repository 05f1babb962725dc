/*
 * Gives tone waveforms and noise colors localized titles, with any unmatched value falling back to
 * the triangle or brown title. Each set is also listed in a fixed order.
 */
namespace WaveStudio.Core.Dsp;

public static class GeneratorInfo
{
    public static string Title(this ToneWaveform waveform) => waveform switch {
        ToneWaveform.Sine => Loc.L("Синус"), ToneWaveform.Square => Loc.L("Меандр"),
        ToneWaveform.Sawtooth => Loc.L("Пила"), _ => Loc.L("Треугольник") };
    public static string Title(this NoiseColor color) => color switch {
        NoiseColor.White => Loc.L("Белый"), NoiseColor.Pink => Loc.L("Розовый"), _ => Loc.L("Коричневый") };
    public static IReadOnlyList<ToneWaveform> Waveforms { get; } = [ToneWaveform.Sine, ToneWaveform.Square, ToneWaveform.Sawtooth, ToneWaveform.Triangle];
    public static IReadOnlyList<NoiseColor> Colors { get; } = [NoiseColor.White, NoiseColor.Pink, NoiseColor.Brown];
}
