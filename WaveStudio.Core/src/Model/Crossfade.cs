namespace WaveStudio.Core.Model;

/// <summary>
/// Represents a crossfade region between two overlapping clips on a lane.
/// </summary>
public readonly record struct Crossfade
{
    /// <summary>
    /// Creates a crossfade between two clips on a lane.
    /// </summary>
    public Crossfade(Guid Lane, Guid Outgoing, Guid Incoming, FrameRange Frames)
    {
        // Values are stored unchecked, so Outgoing may equal Incoming.
        this.Lane = Lane;
        this.Outgoing = Outgoing;
        this.Incoming = Incoming;
        this.Frames = Frames;
    }

    /// <summary>
    /// The unique identifier of the lane containing the crossfade.
    /// </summary>
    public Guid Lane { get; init; }

    /// <summary>
    /// The unique identifier of the outgoing clip participating in the crossfade.
    /// </summary>
    public Guid Outgoing { get; init; }

    /// <summary>
    /// The unique identifier of the incoming clip participating in the crossfade.
    /// </summary>
    public Guid Incoming { get; init; }

    /// <summary>
    /// The sample range defining the duration and position of the crossfade.
    /// </summary>
    public FrameRange Frames { get; init; }

    /// <summary>
    /// Frames are converted at a fixed 48000 per second, so frames 24000 to 96000 give 0.5 to 2.0
    /// seconds.
    /// </summary>
    public ClosedRange Seconds => new ClosedRange(Frames.Lower / (double)AudioData.SampleRate, Frames.Upper / (double)AudioData.SampleRate);
    /// <summary>
    /// Uses Frames.Count, so a count of 4800 frames gives 0.1 seconds.
    /// </summary>
    public double Duration => Frames.Count / (double)AudioData.SampleRate;

    /// <summary>
    /// Order matches the constructor parameters.
    /// </summary>
    public void Deconstruct(out Guid Lane, out Guid Outgoing, out Guid Incoming, out FrameRange Frames) =>
        (Lane, Outgoing, Incoming, Frames) = (this.Lane, this.Outgoing, this.Incoming, this.Frames);
}
