using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using WaveStudio.Core.Model;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Timeline;

/// <summary>
/// Cache for what the timeline draws per clip. Rasterizing a spectrogram is expensive, while the timeline tries to redraw on every playback tick,
/// so the clip is rasterized once and the image is reused until its entry changes.
///
/// Waveforms are kept as vector geometries split into tiles of at most 1,024 px, rebuilt only when the clip's revision, size or zoom changes.
/// </summary>
public sealed class ClipCache
{
    /// <summary>The width of one drawing tile in view.</summary>
    public const double TileWidth = 1024;

    private readonly Dictionary<Guid, Wave> waves = new();
    private readonly Dictionary<Guid, (SpectrogramEntry Entry, WriteableBitmap Bitmap)> bitmaps = new();
    private readonly Dictionary<(string Text, int Key, bool Bright), FormattedText> labels = new();

    private sealed record WaveKey(Guid Revision, double Width, double Height, bool Detailed, double AmplitudeZoom);
    private sealed record Wave(WaveKey Key, StreamGeometry[] Tiles);

    /// <summary>We drop the caches for clips that no longer exist in the edit, and empty the label cache once it grows.</summary>
    public void Retain(IReadOnlyCollection<Guid> alive)
    {
        // The keys are copied with ToList first because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var id in waves.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            waves.Remove(id);
        }

        foreach (var id in bitmaps.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            // Bitmaps hold native memory, so they are disposed here; waveform geometries are
            // simply dropped.
            bitmaps[id].Bitmap.Dispose();
            bitmaps.Remove(id);
        }

        // The number of distinct labels can grow with lengths and zooms, so we clear it once it passes a limit.
        if (labels.Count > 2048)
        {
            labels.Clear();
        }
    }

    /// <summary>The tiles of the given clip's waveform for the given width. We recalculate them only when the revision, the width, the height or the
    /// amplitude zoom of the detailed view changes.</summary>
    /// <remarks>
    /// Each pixel column takes its value from the samples that fall into it, so every sample is processed once for the entire clip. <paramref name="detailed"/>
    /// switches between the peak columns of the overview and the low/high interval of the exact envelope.
    /// </remarks>
    public StreamGeometry[] Waveform(Track clip, double width, double height, bool detailed, double amplitudeZoom)
    {
        var key = new WaveKey(clip.Revision, Math.Round(width, 1), height, detailed, detailed ? amplitudeZoom : 1);
        // Width is rounded to one decimal so sub-pixel jitter from layout does not force a
        // rebuild; the amplitude zoom is fixed at 1 for the overview so changing it there never
        // invalidates the cached tiles.
        if (waves.TryGetValue(clip.Id, out var cached) && cached.Key == key)
        {
            return cached.Tiles;
        }

        var tiles = detailed ? Detailed(clip, width, height, amplitudeZoom) : Overview(clip, width, height);
        waves[clip.Id] = new Wave(key, tiles);
        return tiles;
    }

    /// <summary>The peak curve drawn as vertical lines around the middle of the clip, one per column.</summary>
    private static StreamGeometry[] Overview(Track clip, double width, double height)
    {
        var peaks = clip.Peaks;
        var rectWidth = width;
        // The middle sits 6 px below the centre, leaving room above the waveform.
        var middle = height / 2 + 6;
        var columns = Math.Max(1, Math.Min(9000, (int)(rectWidth / 2))); // One column every two pixels.

        return Build(width, (x0, x1, context) =>
        {
            if (peaks.IsDefaultOrEmpty)
            {
                return;
            }

            // Only the columns whose position falls inside this tile are drawn, so each column
            // lands in exactly one tile; with 600 px and 300 columns, the tile 0–1024 covers
            // columns 0 to 300.
            var from = Math.Max(0, (int)Math.Floor(x0 / rectWidth * columns));
            var to = Math.Min(columns, (int)Math.Ceiling(x1 / rectWidth * columns));
            for (var column = from; column < to; column++)
            {
                var start = (int)((double)column / columns * peaks.Length);
                // End is kept at least one past start, so when there are fewer peaks than columns
                // each column still reads one peak and some peaks are drawn in several columns.
                var end = Math.Min(peaks.Length, Math.Max(start + 1, (int)((double)(column + 1) / columns * peaks.Length)));
                if (start >= end)
                {
                    continue;
                }

                // The loudest peak in the column rather than an average, so that short bursts stay visible.
                var loud = 0f;
                for (var i = start; i < end; i++)
                {
                    loud = Math.Max(loud, peaks[i]);
                }

                // A 0.6 px minimum keeps silent columns visible as a thin line; louder peaks are
                // clamped to 1 and scaled into the height minus a 45 px margin.
                var half = Math.Max(0.6, Math.Min(1f, loud) * (height - 45) / 2);
                var x = (double)column / columns * rectWidth;
                context.BeginFigure(new Point(x, middle - half), false);
                context.LineTo(new Point(x, middle + half));
                context.EndFigure(false);
            }
        });
    }

    /// <summary>Both channels of the exact envelope of a detailed clip: the low and high extremes of the samples of each pixel column, as one vertical
    /// interval.</summary>
    private static StreamGeometry[] Detailed(Track clip, double width, double height, double amplitudeZoom)
    {
        // With 1,200 px this gives 800 columns; the cap of 9,000 bounds the work for very wide
        // clips.
        var columns = Math.Max(1, Math.Min(9000, (int)(width / 1.5))); // One interval every 1.5 px, so the columns stay adjacent.
        var zoom = (float)amplitudeZoom; // The vertical zoom scales the envelope, clamped to full scale.
        return Build(width, (x0, x1, context) =>
        {
            // The left channel on top and the right one below.
            for (var channel = 0; channel < 2; channel++)
            {
                var bins = channel == 0 ? clip.LeftEnvelope : clip.RightEnvelope;
                if (bins.IsDefaultOrEmpty)
                {
                    continue;
                }

                var middle = height * (channel == 0 ? 0.28 : 0.76);
                var swing = height * 0.2;

                var from = Math.Max(0, (int)Math.Floor(x0 / width * columns));
                var to = Math.Min(columns, (int)Math.Ceiling(x1 / width * columns));
                for (var column = from; column < to; column++)
                {
                    var start = (int)((double)column / columns * bins.Length);
                    var end = Math.Min(bins.Length, Math.Max(start + 1, (int)((double)(column + 1) / columns * bins.Length)));
                    if (start >= end)
                    {
                        continue;
                    }

                    // The extremes of all envelope bins in the column.
                    var low = float.MaxValue;
                    var high = float.MinValue;
                    for (var i = start; i < end; i++)
                    {
                        low = Math.Min(low, bins[i].Low);
                        high = Math.Max(high, bins[i].High);
                    }

                    // Values outside full scale after zooming are clamped to −1 and 1 so the
                    // envelope never leaves its channel's band of ±20 % of the height.
                    low = Math.Max(-1, low * zoom);
                    high = Math.Min(1, high * zoom);

                    var x = (double)column / columns * width;
                    context.BeginFigure(new Point(x, middle - high * swing), false);
                    // The extra 0.5 px keeps an interval whose low and high are equal from
                    // collapsing to zero length.
                    context.LineTo(new Point(x, middle - low * swing + 0.5));
                    context.EndFigure(false);
                }
            }
        });
    }

    /// <summary>Divides the clip into tiles of at most 1,024 px and fills each tile's geometry.</summary>
    private static StreamGeometry[] Build(double width, Action<double, double, StreamGeometryContext> fill)
    {
        // At least one tile is made even for zero width, so callers always receive a non-empty
        // array; 2,500 px gives three tiles, the last 452 px wide.
        var count = Math.Max(1, (int)Math.Ceiling(width / TileWidth));
        var tiles = new StreamGeometry[count];
        for (var i = 0; i < count; i++)
        {
            var x0 = i * TileWidth;
            var x1 = Math.Min(width, x0 + TileWidth);
            var geometry = new StreamGeometry();
            // The context must be disposed to finish the geometry before it is stored.
            using (var context = geometry.Open())
            {
                fill(x0, x1, context);
            }

            tiles[i] = geometry;
        }

        return tiles;
    }

    /// <summary>
    /// The finished spectrogram of the given clip, rasterized once and then reused until the clip's entry changes. Only one version stays beside each clip:
    /// when the entry is replaced the older image is disposed.
    /// </summary>
    public Bitmap? Spectrogram(Guid clipId, SpectrogramEntry? entry)
    {
        if (entry is null)
        {
            return null;
        }

        if (bitmaps.TryGetValue(clipId, out var cached))
        {
            // Entries are compared by reference, so an equal but newly created entry still
            // triggers a fresh rasterization.
            if (ReferenceEquals(cached.Entry, entry))
            {
                return cached.Bitmap;
            }

            // The old bitmap is disposed before the new one is built, so an entry that fails the
            // size check leaves the clip with no cached image rather than a stale one.
            cached.Bitmap.Dispose();
            bitmaps.Remove(clipId);
        }

        var image = entry.Image;
        // A buffer shorter than width × height × 4 bytes would make the row copies read past its
        // end, so such an image yields no bitmap; the entry is not cached either, so it is checked
        // again on the next call.
        if (image.Width <= 0 || image.Height <= 0 || image.Pixels.Length < image.Width * image.Height * 4)
        {
            return null;
        }

        var bitmap = new WriteableBitmap(
            new PixelSize(image.Width, image.Height),
            new Vector(96, 96),
            PixelFormat.Rgba8888,
            AlphaFormat.Opaque);
        using (var frame = bitmap.Lock())
        {
            var row = image.Width * 4;
            for (var y = 0; y < image.Height; y++)
            {
                // Rows are copied one at a time because the bitmap's stride (RowBytes) may be
                // wider than the packed source row; for a 300 px wide image each copy moves 1,200
                // bytes.
                Marshal.Copy(image.Pixels, y * row, frame.Address + y * frame.RowBytes, row);
            }
        }

        bitmaps[clipId] = (entry, bitmap);
        return bitmap;
    }

    /// <summary>
    /// Labels are cached by text, colour key and brightness only; the brush is not part of the key,
    /// so a different brush with the same colour key returns the first layout.
    /// </summary>
    public FormattedText Label(string text, IBrush brush, int colorKey, bool bright)
    {
        var key = (text, colorKey, bright);
        if (!labels.TryGetValue(key, out var layout))
        {
            layout = WaveStudio.App.Controls.Text.Format(text, 10, brush, false, FontWeight.Medium);
            labels[key] = layout;
        }

        return layout;
    }
}
