using Avalonia.Media;

namespace WaveStudio.App.Controls;

/// <summary>
/// Immutable icon shape definition.
/// </summary>
public sealed record IconShape(
    Geometry? Stroke,     // outline
    Geometry? Fill,       // filled body
    double StrokeWidth,
    Geometry? Cutout       // inner cut-out
);
