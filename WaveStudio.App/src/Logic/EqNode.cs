namespace WaveStudio.App.Logic;

/// <summary>
/// One draggable point of an equalizer graph: a band at its frequency and gain, and the parameter
/// keys a drag writes (null where the band has no such parameter).
/// </summary>
public sealed record EqNode(string Id, string Title, double Frequency, double Gain, bool Enabled,
    string? FrequencyKey, string? GainKey, string? QKey, string? OnKey);

/// <summary>A band's frequency, gain and Q when its drag began; every move is measured from it.</summary>
public readonly record struct EqDragOrigin(double Frequency, double Gain, double Q);
