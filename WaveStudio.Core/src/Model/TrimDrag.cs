namespace WaveStudio.Core.Model;

/// <summary>
/// Captures the state of an active clip trim drag operation.
/// </summary>
public readonly record struct TrimDrag
{
    /// <summary>
    /// Creates the state of a trim drag for a clip edge.
    /// </summary>
    public TrimDrag(Guid Id, ClipEdge Edge, ClosedRange Original, int Frames, ClosedRange Span)
    {
        // Values are stored as given, so Span need not lie within Original or agree with Frames.
        this.Id = Id;
        this.Edge = Edge;
        this.Original = Original;
        this.Frames = Frames;
        this.Span = Span;
    }

    /// <summary>
    /// Unique identifier of the clip being trimmed.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// The edge of the clip being edited (left or right).
    /// </summary>
    public ClipEdge Edge { get; init; }

    /// <summary>
    /// Initial time range of the clip prior to trimming.
    /// </summary>
    public ClosedRange Original { get; init; }

    /// <summary>
    /// Change in frame position since the start of the drag operation.
    /// </summary>
    public int Frames { get; init; }

    /// <summary>
    /// Current range of the clip being adjusted.
    /// </summary>
    public ClosedRange Span { get; init; }

    /// <summary>
    /// Order matches the constructor parameters, and reordering either one changes what positional
    /// deconstruction assigns.
    /// </summary>
    public void Deconstruct(out Guid Id, out ClipEdge Edge, out ClosedRange Original, out int Frames, out ClosedRange Span) =>
        (Id, Edge, Original, Frames, Span) = (this.Id, this.Edge, this.Original, this.Frames, this.Span);
}
