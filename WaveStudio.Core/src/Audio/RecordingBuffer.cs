/*
 * Collects stereo capture frames under a lock into fixed-size chunk arrays, stopping at a frame
 * limit and keeping decaying peaks for meters. Append copies incoming frames into the current
 * chunk pair, archiving it and starting a new one when full, while Frames and ReadPeaks can be
 * read between appends. Take stitches archived chunks and the partly filled current chunk into two
 * contiguous arrays, and MakeAudio wraps them as AudioData.
 */
using System.Runtime.CompilerServices;

namespace WaveStudio.Core.Audio;

public sealed class RecordingBuffer
{
    private readonly Lock gate = new();
    private readonly List<float[]> leftChunks = [];
    private readonly List<float[]> rightChunks = [];
    private float[] left;
    private float[] right;
    private int filled;
    private int total;
    private float leftPeak;
    private float rightPeak;

    public int Limit { get; }

    /// <summary>
    /// A negative limit becomes 0, so nothing is ever stored; chunks hold at least one frame.
    /// </summary>
    public RecordingBuffer(int limit, int chunkFrames = 480_000)
    {
        Limit = Math.Max(0, limit);
        left = new float[Math.Max(1, chunkFrames)];
        right = new float[left.Length];
    }

    /// <summary>
    /// drop skips leading frames of this block; frames past the shorter channel are ignored.
    /// </summary>
    public void Append(ReadOnlySpan<float> l, ReadOnlySpan<float> r, int drop = 0)
    {
        int count = Math.Min(l.Length, r.Length);
        int offset = Math.Max(0, drop);
        if (count <= offset) return;
        using var _ = gate.EnterScope();
        int remaining = Limit - total;
        if (remaining <= 0) return;
        // For example, 1000 frames with drop 200 and 500 frames of room left store 500.
        int take = Math.Min(count - offset, remaining);
        var left = l.Slice(offset, take);
        var right = r.Slice(offset, take);
        foreach (var sample in left) leftPeak = Math.Max(leftPeak, Math.Abs(sample));
        foreach (var sample in right) rightPeak = Math.Max(rightPeak, Math.Abs(sample));
        while (take > 0)
        {
            // A new chunk is allocated only when more frames arrive for a full one.
            if (filled == this.left.Length)
            {
                leftChunks.Add(this.left);
                rightChunks.Add(this.right);
                this.left = new float[this.left.Length];
                this.right = new float[this.right.Length];
                filled = 0;
            }
            int chunk = Math.Min(take, this.left.Length - filled);
            // The local left and right are the remaining input slices; this.left and this.right
            // are the current chunk.
            left[..chunk].CopyTo(this.left.AsSpan(filled));
            right[..chunk].CopyTo(this.right.AsSpan(filled));
            left = left[chunk..];
            right = right[chunk..];
            filled += chunk;
            total += chunk;
            take -= chunk;
        }
    }

    public int Frames { get { using var _ = gate.EnterScope(); return total; } }

    public (float Left, float Right) ReadPeaks()
    {
        using var _ = gate.EnterScope();
        var result = (leftPeak, rightPeak);
        // Each read decays the held peaks, so a peak of 1.0 reads 1.0, then 0.4, then 0.16 unless
        // louder samples arrive.
        leftPeak *= 0.4f;
        rightPeak *= 0.4f;
        return result;
    }

    public (float[] Left, float[] Right)? Take()
    {
        using var _ = gate.EnterScope();
        // An empty buffer gives null, and MakeAudio then returns null.
        if (total == 0) return null;
        var l = new float[total];
        var r = new float[total];
        int offset = 0;
        for (int index = 0; index < leftChunks.Count; index++)
        {
            leftChunks[index].CopyTo(l, offset);
            rightChunks[index].CopyTo(r, offset);
            // Every archived chunk is full, so the offset grows by the chunk length.
            offset += leftChunks[index].Length;
        }
        Array.Copy(left, 0, l, offset, filled);
        Array.Copy(right, 0, r, offset, filled);
        return (l, r);
    }

    public AudioData? MakeAudio() => Take() is var (l, r) ? new AudioData(l, r) : null;
}
