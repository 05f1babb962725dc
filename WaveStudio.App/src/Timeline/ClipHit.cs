using WaveStudio.Core.Model;

namespace WaveStudio.App.Timeline;

/// <summary>The part of a clip under the pointer.</summary>
public enum ClipPart
{
    /// <summary>The clip itself, or one of its trim edges.</summary>
    Body,
    FadeIn,
    FadeOut,
    VolumePoint,
    PanPoint,
    VolumeLine,
    PanLine,
}

/// <summary>
/// What a point on the lanes canvas hits: the clip, its row, the part, the envelope point's index
/// (for a point; -1 otherwise) and the trim edge (for the body; null away from the edges).
/// </summary>
public readonly record struct ClipHit(Track Clip, int Row, ClipPart Part, int Index = -1, ClipEdge? Edge = null);

/// <summary>
/// The canvas state a hit test depends on: its time scale and row height, whether the envelopes are
/// shown and editable, and whether the clip edges trim.
/// </summary>
public readonly record struct HitOptions(TimeScale Scale, double RowHeight, bool ShowEnvelopes, bool EnvelopesEditable,
    bool Trim);
