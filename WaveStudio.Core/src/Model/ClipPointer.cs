namespace WaveStudio.Core.Model;

/// <summary>
/// A pointer gesture over a clip, as the timeline reports it: session times and frequencies at
/// the press and now, the travel in pixels, the clip edge under the press, and the scales that
/// turn pixels into seconds and scale positions.
/// </summary>
public sealed record ClipPointer(Guid ClipId, double StartTime, double Time, double TranslationX, double TranslationY,
    double RowHeight, ClipEdge? StartEdge, double StartFrequency, double Frequency, bool Alt,
    double SecondsPerPixel, double PositionPerPixel, bool Detailed);
