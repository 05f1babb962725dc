/*
 * Draws the timeline lanes and turns pointer input on them into edits sent to the
 * StudioController. Render paints the row bands first, then each clip placement: in compact mode
 * these come from LaneLayout, and in detailed mode only the selected track is drawn, in row 0.
 * After the clips it paints the trim preview, crossfades, lane-drag frame, markers, time
 * selection, beat grid and the floating value label. A left press hit-tests the placements and
 * picks a Gesture. Pointer moves then feed the controller's drag, fade and envelope methods until
 * release or capture loss, and both of those go through Finish. The fields start, hit, moved,
 * editing and dragIndex hold the gesture's state between press and release. Redraws come from
 * controller property changes named in redrawOn and from SetGeometry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Navigation;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Timeline;

/// <summary>Холст дорожек: клипы с волной или спектрограммой, ручки обрезки, мягкие края и кроссфейды, маркеры,
/// сетка долей и огибающие; перетаскивание клипов, краёв и точек огибающих.</summary>
public sealed partial class LanesCanvas : Control
{
    /// <summary>Свойства контроллера, при смене которых холст перерисовывается.</summary>
    private static readonly HashSet<string> redrawOn =
    [
        nameof(StudioController.Session), nameof(StudioController.SelectedId), nameof(StudioController.SelectedLaneId), nameof(StudioController.Selection),
        nameof(StudioController.FreqSelection), nameof(StudioController.SpectralView), nameof(StudioController.Spectrograms), nameof(StudioController.SpectralDisplay),
        nameof(StudioController.SpectralMask), nameof(StudioController.SpectralMaskTrackId), nameof(StudioController.AmplitudeZoom), nameof(StudioController.ShowEnvelopes),
        nameof(StudioController.TimelineTool), nameof(StudioController.SpectralTool), nameof(StudioController.TrimDrag), nameof(StudioController.LaneDragOrigin),
        nameof(StudioController.TimeFormat), nameof(StudioController.Locked), nameof(StudioController.EditorMode),
    ];

    private static readonly IBrush laneSelected = Paint.White(0.03);
    private static readonly IBrush selectionFill = Paint.White(0.12);
    private static readonly IBrush selectionEdge = Paint.White(0.6);
    private static readonly IBrush crossfadeBand = Paint.White(0.07);
    private static readonly IBrush fadeShade = Paint.Black(0.35);
    private static readonly IBrush handleFill = Paint.White(0.85);
    private static readonly IBrush labelBack = Paint.Black(0.75);
    private static readonly IBrush spectralFill = Paint.White(0.14);
    private static readonly IBrush laneDragFill = Paint.Brush(Palette.Accent, 0.06);
    private static readonly IBrush trimInward = Paint.Black(0.45);
    private static readonly IPen laneLine = new Pen(Paint.Line, 1);
    private static readonly IPen fadeLine = new Pen(Paint.White(0.75), 1.2);
    private static readonly IPen handlePen = new Pen(Paint.Black(0.5), 1);
    /// <summary>
    /// Dashed marker pen with 3 units on and 4 off, at a stroke of 1.
    /// </summary>
    private static readonly IPen markerPen = new Pen(Paint.Brush(Paint.OrangeColor, 0.5), 1, new DashStyle([3, 4], 0));
    private static readonly IPen spectralPen = new Pen(Paint.White(0.7), 1);
    private static readonly IPen keyframePen = new Pen(Paint.Black(0.6), 1);
    private static readonly IPen laneDragPen = new Pen(Paint.Brush(Palette.Accent, 0.8), 2);
    private static readonly IPen beatMinor = new Pen(Paint.White(0.045), 1);
    private static readonly IPen beatBar = new Pen(Paint.White(0.11), 1);
    /// <summary>
    /// The resize cursor is shown over clip edges, and the hand over fade handles and envelope
    /// points; UpdateHover chooses between them.
    /// </summary>
    private static readonly Cursor resize = new(StandardCursorType.SizeWestEast), hand = new(StandardCursorType.Hand);

    /// <summary>
    /// The kind of drag begun by the last left press; None means no drag is running and pointer
    /// moves only update hover.
    /// </summary>
    private enum Gesture
    {
        /// <summary>
        /// No press is being tracked; OnPointerMoved falls back to UpdateHover.
        /// </summary>
        None,
        /// <summary>
        /// Press on empty lane space; moves extend a time range through LaneDragChanged.
        /// </summary>
        Lane,
        /// <summary>
        /// Press on a clip body; moves go straight to ClipDragChanged.
        /// </summary>
        Clip,
        /// <summary>
        /// Press on a fade handle; nothing is changed until the pointer has moved at least 1 px.
        /// </summary>
        Fade,
        /// <summary>
        /// Press on an existing volume or pan point; it is dragged after moving, or deleted by a
        /// double click or an Alt click.
        /// </summary>
        Keyframe,
        /// <summary>
        /// Any other clip part that is hit; a drag inserts a new envelope point, and a plain
        /// release acts as a click on the clip.
        /// </summary>
        EnvelopeLine,
    }

    private readonly StudioController controller;
    private readonly bool detailed;
    /// <summary>
    /// Holds spectrogram bitmaps, waveform geometry and label text for the drawn clips; Render
    /// prunes it to the currently placed clip ids.
    /// </summary>
    private readonly ClipCache cache = new();

    // Геометрия дорожки: масштаб и высота строки задаются через SetGeometry.
    private TimeScale scale = new(10, 900);
    /// <summary>
    /// Default row height, used until SetGeometry replaces it along with the scale.
    /// </summary>
    private double rowHeight = 134;

    // Жест перетаскивания на всё время его жизни «закреплён за холстом».
    private Gesture gesture;
    /// <summary>
    /// Press position in canvas coordinates; drag deltas are measured from it, and a cancelled
    /// gesture finishes here.
    /// </summary>
    private Point start;
    /// <summary>
    /// The lane pressed for a lane drag; it stays null in detailed mode, where there is a single
    /// row.
    /// </summary>
    private Guid? gestureLane;
    /// <summary>
    /// Hit result captured at press; later moves and Finish read its clip, row, part, edge and
    /// point index.
    /// </summary>
    private ClipHit hit;
    /// <summary>
    /// editing is set once a fade drag or automation edit has been opened on the controller; moved
    /// becomes true after 1 px of travel and stays true until the next press.
    /// </summary>
    private bool editing, moved;
    /// <summary>
    /// Index of the envelope point being dragged. It stays null until a keyframe drag starts or
    /// InsertPoint returns the new point's index.
    /// </summary>
    private int? dragIndex;
    /// <summary>
    /// Floating value label drawn last in Render, centred on Anchor; Finish clears it.
    /// </summary>
    private (string Text, Point Anchor)? label;
    /// <summary>
    /// Last tooltip text passed to ToolTip, kept so the same text is not set again.
    /// </summary>
    private string? tip;

    /// <summary>
    /// Subscribes to the controller's property changes; Detach removes the handler again.
    /// </summary>
    public LanesCanvas(StudioController controller, bool detailed)
    {
        this.controller = controller;
        this.detailed = detailed;
        // Keeps clips, labels and overlays that reach past the canvas edges from being drawn
        // outside it.
        ClipToBounds = true;
        controller.PropertyChanged += ControllerChanged;
    }

    /// <summary>Компактный вид рисует все дорожки сверху вниз, крупный — одну выбранную.</summary>
    public bool Detailed => detailed;
    public TimeScale Scale => scale;
    public double RowHeight => rowHeight;

    /// <summary>Нажатие кнопки указателя на холсте.</summary>
    public event Action? Pressed;
    /// <summary>Позиция указателя в координатах холста (<see langword="null"/> — указатель ушёл за холст).</summary>
    public event Action<double?>? PointerX;
    /// <summary>Жест завершён — и щелчком, и отменой.</summary>
    public event Action? GestureEnded;

    /// <summary>
    /// True from a left press that started a gesture until release or capture loss.
    /// </summary>
    public bool Gesturing => gesture != Gesture.None;

    /// <summary>Число отрисовок всех холстов.</summary>
    public static long RenderCount { get; private set; }

    /// <summary>Новая геометрия: масштаб и высота строки. При неизменных значениях перерисовки нет.</summary>
    public void SetGeometry(TimeScale newScale, double newRowHeight)
    {
        // Exact equality check, so a repeated call with the same geometry triggers no repaint.
        if (newScale == scale && newRowHeight == rowHeight) return;
        scale = newScale;
        rowHeight = newRowHeight;
        InvalidateVisual();
    }

    private void ControllerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only property names listed in redrawOn cause a repaint; a null name is ignored.
        if (e.PropertyName is { } name && redrawOn.Contains(name)) InvalidateVisual();
    }

    /// <summary>
    /// Unhooks the controller handler; without this call the controller keeps a reference to the
    /// canvas and keeps invalidating it.
    /// </summary>
    public void Detach()
    {
        controller.PropertyChanged -= ControllerChanged;
    }

    /// <summary>
    /// A detailed canvas has one row, and a compact one has a row for each session lane.
    /// </summary>
    private int RowCount => detailed ? 1 : controller.Session.Lanes.Length;

    /// <summary>
    /// Clip placements with their row indexes; a detailed canvas with no selected track yields an
    /// empty list, so nothing can be hit or drawn.
    /// </summary>
    private List<(Track Clip, int Row)> Placements()
    {
        if (!detailed)
            return LaneLayout.Placements(controller.Session);
        if (controller.SelectedTrack is not { } track) return [];
        return [new(track, 0)];
    }

    /// <summary>
    /// Hit-test settings are rebuilt on every access from the current scale, row height and
    /// controller flags, so they never lag behind a geometry change.
    /// </summary>
    private HitOptions Options =>
        new(scale, rowHeight, controller.ShowEnvelopes, controller.EnvelopesEditable, controller.TrimEnabled(detailed));

    /// <summary>
    /// Layers are painted bottom to top in the order of the code, so later ones overlay earlier
    /// ones.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var session = controller.Session;
        var rh = rowHeight;
        var w = scale.Width;
        var rows = RowCount;
        RenderCount++;

        // A transparent fill over the full bounds lets empty lane areas receive pointer hits as
        // well.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // In compact mode this is the selected lane's row index, which can be null; a detailed
        // canvas always treats row 0 as selected.
        var selectedRow = detailed ? 0 : session.LaneIndex(controller.SelectedLaneId);
        for (var row = 0; row < rows; row++)
        {
            var y = row * rh;
            var band = new Rect(0, y, w, rh);
            if (!detailed && row == selectedRow)
                context.FillRectangle(laneSelected, band);
            // A 1 px separator is painted at the bottom of each row band.
            context.FillRectangle(Paint.Line, new Rect(0, band.Bottom - 1, w, 1));
        }

        var placed = Placements();
        // Drops cached bitmaps and geometry for clips that are no longer placed.
        cache.Retain(placed.Select(p => p.Clip.Id).ToHashSet());
        var solo = session.SoloActive;
        var spectral = controller.SpectralView;
        // The spectral overlay is computed once and passed only to the selected clip.
        var overlay = SpectralOverlay();
        foreach (var (clip, row) in placed)
        {
            var selected = clip.Id == controller.SelectedId;
            // A detailed view shows its clip as audible whatever the solo or mute state.
            var audible = detailed || session.IsAudible(clip, solo);
            DrawClip(context, clip, row, selected, audible, spectral, selected ? overlay : null);
        }

        // The trim preview is drawn only when the dragged clip is among the placements, and in
        // that clip's row.
        if (controller.TrimDrag is { } trimDrag && placed.FirstOrDefault(p => p.Clip.Id == trimDrag.Id) is { Clip: { } trimmedClip } placement)
            DrawTrimPreview(context, trimDrag, Palette.Track(trimmedClip.Color), placement.Row);
        // Crossfade zones are shown only in compact mode with automatic crossfades on.
        if (!detailed && session.AutoCrossfade) DrawCrossfades(context, session);
        // Frames the lane where a lane drag began, inset by 1 px so the 2 px pen stays inside the
        // row.
        if (!detailed && controller.LaneDragOrigin is (var origin, _) && session.LaneIndex(origin) is { } originRow)
            context.DrawRectangle(laneDragFill, laneDragPen, new Rect(1, originRow * rh + 1, w - 2, rh - 2));

        // Линии маркеров — на всю высоту.
        var foot = rows * rh;
        foreach (var marker in session.Markers)
        {
            // Rounding then adding 0.5 centres a 1 px line on a pixel column, for example x 120.3
            // becomes 120.5, which keeps the line sharp.
            var x0 = Math.Round(scale.X(marker.Start)) + 0.5;
            context.DrawLine(markerPen, new Point(x0, 0), new Point(x0, foot));
        }

        // The time selection is shaded only on the selected row and is skipped while
        // SpectralSelectionShown is true.
        if (controller.Selection is { } selection && selectedRow is { } row0 && !SpectralSelectionShown)
        {
            var x = scale.X(selection.Lower);
            // Width is at least 1 px, so an empty range (Lower equal to Upper) still shows as a
            // thin bar where both edges coincide.
            var selectionWidth = Math.Max(1, scale.X(selection.Upper) - x);
            context.FillRectangle(selectionFill, new Rect(x, row0 * rh, selectionWidth, rh));
            context.FillRectangle(selectionEdge, new Rect(x, row0 * rh, 1, rh));
            context.FillRectangle(selectionEdge, new Rect(x + selectionWidth - 1, row0 * rh, 1, rh));
        }

        if (controller.TimeFormat == TimeFormat.Bars)
        {
            // Bar and eighth-note positions in pixels; the eighths are drawn first so the brighter
            // bar lines sit on top.
            var (bars, eighths) = TimelineMath.BeatLines(session.Grid, scale.Duration, w);
            foreach (var px in eighths)
                context.DrawLine(beatMinor, new Point(Math.Round(px) + 0.5, 0), new Point(Math.Round(px) + 0.5, foot));
            foreach (var px in bars)
                context.DrawLine(beatBar, new Point(Math.Round(px) + 0.5, 0), new Point(Math.Round(px) + 0.5, foot));
        }

        // The label is a rounded pill 16 px above its anchor, with its centre held at least 10 px
        // from the top edge; an anchor at y 5 gets its centre at y 10.
        if (label is (var text, var anchor))
        {
            var ft = WaveStudio.App.Controls.Text.Format(text, 10, Brushes.White, true, FontWeight.Medium);
            var bounds = new Rect(anchor.X - ft.Width / 2 - 5, Math.Max(10, anchor.Y - 16) - ft.Height / 2 - 2, ft.Width + 10, ft.Height + 4);
            // A null pen draws the pill without an outline.
            context.DrawRectangle(labelBack, null!, bounds, 3, 3);
            context.DrawText(ft, new Point(bounds.X + 5, bounds.Y + 2));
        }
    }

    /// <summary>Спектральное выделение выбранного клипа: маска или полоса частот вместе с выделенным временем;
    ///  <see langword="null"/> — рисовать нечего.</summary>
    private (SpectralMask? Mask, ClosedRange? Freq, ClosedRange Time)? SpectralOverlay() =>
        controller.SpectralView && (controller.Selection is not null && (controller.SpectralMaskActive || controller.FreqSelection is not null))
            ? (controller.SpectralMaskActive ? controller.SpectralMask : null, controller.FreqSelection, controller.Selection!.Value)
            : null;

    /// <param name="overlay"><see langword="null"/> — выделения нет, рамки спектрального выделения не рисуется.</param>
    private void DrawClip(DrawingContext context, Track clip, int row, bool selected, bool audible,
        bool spectral, (SpectralMask? Mask, ClosedRange? Freq, ClosedRange Time)? overlay)
    {
        // Draws one clip in its row: the body, handle lines, spectrogram or waveform, title,
        // spectral overlay, and fades and envelopes on top.
        var rh = rowHeight;
        var pps = scale.PixelsPerSecond;
        var x = TimelineMath.ClipX(clip, scale);
        var width = TimelineMath.ClipWidth(clip, scale);
        var rowTop = row * rh;
        var tint = Palette.Track(clip.Color);
        var hidden = !audible;

        var rect = new Rect(x, rowTop + TimelineMath.Inset, width, rh - 2 * TimelineMath.Inset);
        // Fill strength has three tiers: 0.035 for a clip that cannot be heard, 0.13 when
        // selected, 0.09 otherwise. Deflating by half the stroke width (0.75 for the 1.5 px
        // selected stroke) keeps the outline inside the clip rectangle.
        context.DrawRectangle(Paint.Brush(tint, hidden ? 0.035 : selected ? 0.13 : 0.09), new Pen(Paint.Brush(tint, selected ? 0.75 : 0.25), selected ? 1.5 : 1), rect.Deflate(selected ? 0.75 : 0.5), 4, 4);

        var handleStroke = new Pen(Paint.Brush(tint, 0.8), 1.5, new DashStyle([4.0 / 3, 2], 0));
        if (clip.HeadHandle is not null)
            context.DrawLine(handleStroke, new Point(x + 1.5, rect.Top + 3), new Point(x + 1.5, rect.Bottom - 3));
        if (clip.TailHandle is not null)
            context.DrawLine(handleStroke, new Point(x + width - 1.5, rect.Top + 3), new Point(x + width - 1.5, rect.Bottom - 3));

        // Контент: спектрограмма из кэша, иначе волна.
        if (spectral && cache.Spectrogram(clip.Id, controller.Spectrograms.GetValueOrDefault(clip.Id)) is
            { } bitmap)
        {
            // The bitmap is stretched to the clip rectangle, clipped to the body's 4 px rounded
            // corners, and dimmed to 0.3 for a clip that cannot be heard.
            using (context.PushClip(new RoundedRect(rect, 4)))
            using (context.PushOpacity(hidden ? 0.3 : 1))
                context.DrawImage(bitmap, new Rect(bitmap.Size), rect);
        }
        else if (spectral)
        {
            // Spectral view with no bitmap cached yet shows a centred placeholder text instead of
            // falling back to the waveform.
            var ft = WaveStudio.App.Controls.Text.Format(Loc.L("Расчёт спектра…"), 10, Paint.Gray, false, FontWeight.Normal);
            context.DrawText(ft, new Point(rect.Center.X - ft.Width / 2, rect.Center.Y - ft.Height / 2));
        }
        else if (detailed)
        {
            // Detailed stereo view: channel baselines at 28% and 76% of the row height; with rh
            // 134 they fall at 37.52 and 101.84, which are drawn at 38.5 and 102.5.
            var fill = Paint.Brush(tint, hidden ? 0.4 : 1);
            var outline = new Pen(Paint.Brush(tint, 0.3));
            using (context.PushTransform(Matrix.CreateTranslation(x, rowTop)))
            {
                // Два тонких горизонтальных контура каналов — верхний под L, нижний под R.
                foreach (var channelY in new[] { rh * 0.28, rh * 0.76 })
                    context.DrawLine(outline, new Point(0, Math.Round(channelY) + 0.5), new Point(width, Math.Round(channelY) + 0.5));
                // The detailed waveform passes true and the controller's amplitude zoom; the
                // compact one below passes false and a zoom of 1.
                foreach (var wave in cache.Waveform(clip, width, rh, true, controller.AmplitudeZoom))
                    context.DrawGeometry(null, new Pen(fill, 1), wave);
                // Each channel letter is centred 0.2 row heights plus 4 px above its baseline;
                // with rh 134, L is centred near y 6.7.
                for (var channel = 0; channel < 2; channel++)
                {
                    var channelY = rh * (channel == 0 ? 0.28 : 0.76);
                    var letter = WaveStudio.App.Controls.Text.Format(channel == 0 ? "L" : "R", 10, Paint.Gray, false, FontWeight.SemiBold);
                    context.DrawText(letter, new Point(10, channelY - rh * 0.2 - 4 - letter.Height / 2));
                }
            }
        }
        else
        {
            // The compact waveform centre line sits 6 px below the row middle; rh 134 gives 73,
            // which is drawn at 73.5.
            var centre = rh / 2d + 6;
            using (context.PushTransform(Matrix.CreateTranslation(x, rowTop)))
            {
                context.DrawLine(new Pen(Paint.Brush(tint, 0.2)), new Point(0, Math.Round(centre) + 0.5), new Point(width, Math.Round(centre) + 0.5));
                var fill = new Pen(Paint.Brush(tint, hidden ? 0.24 : 0.9), 1.2);
                foreach (var wave in cache.Waveform(clip, width, rh, false, 1))
                    context.DrawGeometry(null, fill, wave);
            }
        }

        // Muted clips get a suffix added to their title through the localized format.
        var title = clip.Muted ? Loc.L("{0} · выкл.", clip.Name) : clip.Name;
        // The title is drawn only when the clip is wider than 20 px, which leaves room inside the
        // 9 px left and 7 px right margins.
        if (width - 16 > 4)
        {
            // The cache key packs the colour with two flags, spectral as +1 and inaudible as +2;
            // colour 3 in spectral view and inaudible gives 15.
            var text = cache.Label(title, spectral ? Brushes.White : Paint.Brush(tint, hidden ? 0.6 : 1),
                clip.Color * 4 + (spectral ? 1 : 0) + (hidden ? 2 : 0), spectral);
            // The title is cut to one line with an ellipsis and clipped to a 15 px strip starting
            // 14 px below the row top.
            text.MaxTextWidth = Math.Max(1, width - 16);
            text.MaxLineCount = 1;
            text.Trimming = TextTrimming.CharacterEllipsis;
            using (context.PushClip(new Rect(x + 9, rowTop + 14, Math.Max(0, width - 16), 15)))
                context.DrawText(text, new Point(x + 9, rowTop + 14));
        }

        // Only the selected clip receives an overlay, because Render passes null for every other
        // clip.
        if (overlay is (var currentMask, var freq, var range))
            DrawSpectralOverlay(context, clip, row, (currentMask, freq, range));

        // Fades, envelopes and handles come last so they lie over the content and title.
        DrawAutomation(context, clip, x, rowTop, width, pps);
    }

    /// <summary>Рамка спектрального выделения клипа: маска или полоса частот в выделенном времени.</summary>
    private void DrawSpectralOverlay(DrawingContext context, Track clip, int row,
        (SpectralMask? Mask, ClosedRange? Freq, ClosedRange Time) overlay)
    {
        // The vertical band is the row minus the insets; drawing is clipped to the clip's column
        // over the full row, so a selection wider than the clip is cut at its edges.
        var rh = rowHeight;
        var bandTop = row * rh + TimelineMath.Inset;
        var bottom = (row + 1) * rh - TimelineMath.Inset;
        var frequencyScale = controller.SpectralDisplay.Scale;
        var rowClip = new Rect(TimelineMath.ClipX(clip, this.scale), row * rh, TimelineMath.ClipWidth(clip, this.scale), rh);
        using var clipping = context.PushClip(rowClip);
        if (overlay.Mask is { } mask)
        {
            // Mask times are relative to the clip, so each is shifted by clip.Start before being
            // mapped to x.
            var (region, extent) = SpectralMaskGeometry.Build(mask, t => scale.X(clip.Start + t), scale.PixelsPerSecond,
                bandTop, bottom, frequencyScale);
            if (region is not null) context.DrawGeometry(SpectralMaskGeometry.Fill, null, region);
            if (extent is { } bounds) context.DrawRectangle(null, SpectralMaskGeometry.ExtentPen, bounds);
        }
        else if (overlay.Freq is { } freq)
        {
            // The upper frequency maps to the top edge and the lower frequency to the bottom;
            // height is at least 1 px and width never goes negative.
            var left = scale.X(overlay.Time.Lower);
            var width = scale.X(overlay.Time.Upper) - left;
            var top = SpectralScaleInfo.Y(frequencyScale, freq.Upper, bandTop, bottom);
            var bottomEdge = SpectralScaleInfo.Y(frequencyScale, freq.Lower, bandTop, bottom);
            var band = new Rect(left, top, Math.Max(0, width), Math.Max(1, bottomEdge - top));
            context.DrawRectangle(spectralFill, spectralPen, band);
        }
    }

    /// <summary>
    /// Translated to the clip's top-left corner, so every x here is local and pps turns seconds
    /// into pixels.
    /// </summary>
    private void DrawAutomation(DrawingContext context, Track clip, double x0, double y0, double w, double pps)
    {
        var rh = rowHeight;
        using var translation = context.PushTransform(Matrix.CreateTranslation(x0, y0));
        var frames = clip.FadeFrames;
        foreach (var rising in new[] { true, false })
        {
            // Fade length in frames is divided by the mix rate to get seconds, then multiplied by
            // pps; a fade of half SampleRate.Mix frames at 100 px/s is 50 px wide.
            var fadeWidth = (rising ? frames.Item1 : frames.Item2) / (double)SampleRate.Mix * pps;
            // Fades narrower than half a pixel are skipped entirely.
            if (fadeWidth <= 0.5) continue;
            var curve = TimelineMath.FadeCurve(rising ? clip.FadeInCurve : clip.FadeOutCurve, rising,
                rising ? 0 : w, fadeWidth, TimelineMath.Inset, rh - TimelineMath.Inset);

            // The shaded shape runs along the top inset, down the fade curve and back up,
            // darkening the area above the curve.
            var shade = new StreamGeometry();
            using (var builder = shade.Open())
            {
                // Assumes FadeCurve returns at least one point, as curve[0] and curve[^1] are read
                // without a check.
                builder.BeginFigure(new Point(curve[0].Item1, TimelineMath.Inset), isFilled: true);
                foreach (var point in curve)
                    builder.LineTo(new Point(point.Item1, point.Item2));
                builder.LineTo(new Point(curve[^1].Item1, TimelineMath.Inset));
                builder.EndFigure(isClosed: true);
            }
            context.DrawGeometry(fadeShade, null, shade);
            context.DrawGeometry(null, fadeLine, Polyline(curve));
        }

        // Volume is drawn before pan, and both lines are dimmed on a muted clip.
        if (controller.ShowEnvelopes)
        {
            foreach (var pan in new[] { false, true })
            {
                var color = pan ? Paint.PanColor : Paint.VolumeColor;
                context.DrawGeometry(null, new Pen(Paint.Brush(color, clip.Muted ? 0.35 : 0.9), 1.4), Polyline(TimelineMath.EnvelopeLine(clip, pan, pps, rh)));
            }
            // Point dots with a radius of 4 appear only while envelopes are editable, matching the
            // parts that hit-testing can return.
            if (controller.EnvelopesEditable)
            {
                foreach (var pan in new[] { false, true })
                {
                    var points = pan ? clip.PanEnvelope : clip.VolumeEnvelope;
                    var dot = Paint.Brush(pan ? Paint.PanColor : Paint.VolumeColor, 1);
                    foreach (var point in points)
                        context.DrawEllipse(dot, keyframePen, new Point(point.Time * pps, TimelineMath.EnvelopeY(point.Value, pan, rh)), 4, 4);
                }
            }
        }

        // Both fade handles are drawn whatever the fade length, so a zero fade can still be
        // grabbed.
        foreach (var fadeIn in new[] { true, false })
        {
            var (hx, cy) = TimelineMath.FadeHandleCenter(clip, fadeIn, pps);
            context.DrawRectangle(handleFill, handlePen, new Rect(hx - 4.5, cy - 4.5, 9, 9), 1.5, 1.5);
        }
    }

    /// <summary>
    /// Needs at least one point, since points[0] opens the figure before the loop.
    /// </summary>
    private static StreamGeometry Polyline(IReadOnlyList<(double X, double Y)> points)
    {
        var geometry = new StreamGeometry();
        using var builder = geometry.Open();
        builder.BeginFigure(new Point(points[0].X, points[0].Y), isFilled: false);
        for (var i = 1; i < points.Count; i++)
            builder.LineTo(new Point(points[i].X, points[i].Y));
        builder.EndFigure(isClosed: false);
        return geometry;
    }

    /// <summary>Предпросмотр обрезки: втягиваемая часть затемняется, добавляемая — штриховая рамка; текущий край —
    ///  сплошная риска.</summary>
    private void DrawTrimPreview(DrawingContext context, TrimDrag drag, Color tint, int row)
    {
        // neutral is the dragged edge's current time and original is where it started; the edge
        // shrinks the clip when a start moves right or an end moves left.
        var rh = rowHeight;
        var rowBand = row * rh + TimelineMath.Inset;
        var bandHeight = rh - 2 * TimelineMath.Inset;
        var neutral = drag.Edge == ClipEdge.Start ? drag.Span.Lower : drag.Span.Upper;
        var original = drag.Edge == ClipEdge.Start ? drag.Original.Lower : drag.Original.Upper;
        // Example: a start edge dragged from 2.0 s to 2.5 s shrinks the clip, so 0.5 s (50 px at
        // 100 px/s) is darkened.
        var shrinks = drag.Edge == ClipEdge.Start ? neutral > original : neutral < original;
        var left = scale.X(Math.Min(neutral, original));
        var width = Math.Abs(neutral - original) * scale.PixelsPerSecond;
        // With no displacement only the edge tick is drawn.
        if (width > 0)
        {
            var rect = new Rect(left, rowBand, Math.Max(1, width), bandHeight);
            if (shrinks)
            {
                context.DrawRectangle(trimInward, null!, rect, 4, 4);
            }
            else
            {
                // A growing edge gets a dashed frame in the clip's colour over the added span.
                context.DrawRectangle(Paint.Brush(tint, 0.12), new Pen(Paint.Brush(tint, 0.8), 1, new DashStyle([3, 3], 0)), rect, 4, 4);
            }
        }

        // A solid 2 px tick is centred on the dragged edge's current position.
        context.FillRectangle(Paint.Brush(tint, 1), new Rect(scale.X(neutral) - 1, rowBand, 2, bandHeight));
    }

    private void DrawCrossfades(DrawingContext context, Session session)
    {
        // Draws automatic crossfade zones with the fade curves of both clips in each zone.
        var zones = session.Crossfades();
        if (zones.Count == 0) return;
        var automaticFades = session.AutomaticFades();
        var index = new Dictionary<Guid, Track>();
        // TryAdd keeps the first clip for a repeated id.
        foreach (var clip in session.Tracks) index.TryAdd(clip.Id, clip);
        var pps = scale.PixelsPerSecond;
        var rh = rowHeight;
        foreach (var zone in zones)
        {
            // A zone whose lane or clips cannot be found is skipped.
            if (session.LaneIndex(zone.Lane) is not { } row || !index.TryGetValue(zone.Outgoing, out var outgoing) || !index.TryGetValue(zone.Incoming, out var incoming)) continue;
            var top = row * rh + TimelineMath.Inset;
            var bottom = (row + 1) * rh - TimelineMath.Inset;
            // x is seconds multiplied by pps, with no clip-relative translation here; the band is
            // at least 1 px wide.
            context.FillRectangle(crossfadeBand, new Rect(zone.Seconds.Lower * pps, top, Math.Max(1, zone.Duration * pps), bottom - top));
            foreach (var (clip, fadeIn) in new[] { (outgoing, false), (incoming, true) })
            {
                // Curves use each clip with its computed automatic fades applied, so they show the
                // fades the crossfade produces.
                var withFades = clip.WithAutomaticFades(automaticFades.GetValueOrDefault(clip.Id));
                var width = (fadeIn ? withFades.FadeFrames.Item1 : withFades.FadeFrames.Item2) / (double)SampleRate.Mix * pps;
                if (width <= 0.5) continue;
                // The outgoing clip's fade-out is drawn at its End, and the incoming clip's
                // fade-in at its Start.
                var left = (fadeIn ? clip.Start : clip.End) * pps;
                var curve = TimelineMath.FadeCurve(fadeIn ? withFades.FadeInCurve : withFades.FadeOutCurve, fadeIn, left, width, top, bottom);
                context.DrawGeometry(null, new Pen(Paint.Track(clip.Color), 1.5), Polyline(curve));
            }
        }
    }

    /// <summary>
    /// Packs the current drag into a ClipPointer, using the session's latest version of the clip,
    /// or the pressed snapshot if it is gone. It carries start and current times, pixel deltas, the
    /// frequencies at both y positions within the inset band, seconds per pixel, and the share of
    /// band height per pixel.
    /// </summary>
    private ClipPointer Pointer(Point current, bool alt)
    {
        var track = controller.Session.TrackWithId(hit.Clip.Id) ?? hit.Clip;
        var rowTop = hit.Row * rowHeight;
        var layout = controller.SpectralDisplay.Scale;
        double top = TimelineMath.Inset, bottom = rowHeight - TimelineMath.Inset;
        return new ClipPointer(track.Id, scale.Time(start.X), scale.Time(current.X),
            current.X - start.X, current.Y - start.Y, rowHeight, hit.Edge,
            SpectralScaleInfo.FrequencyAtY(layout, start.Y - rowTop, top, bottom),
            SpectralScaleInfo.FrequencyAtY(layout, current.Y - rowTop, top, bottom),
            alt, scale.SecondsPerPixel, 1.0 / (rowHeight - 2 * TimelineMath.Inset), detailed);
    }

    /// <summary>
    /// Pressed fires for any button. A right press opens a fade or clip menu for the clip hit
    /// (unless locked) and is handled even when nothing is hit; a left press starts a gesture.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Pressed?.Invoke();
        var pointer = e.GetCurrentPoint(this);
        var position = pointer.Position;
        if (pointer.Properties.IsRightButtonPressed)
        {
            if (!controller.Locked && TimelineMath.HitTest(Placements(), position.X, position.Y, Options)
                    is { } clipHit)
            {
                if (clipHit.Part is ClipPart.FadeIn or ClipPart.FadeOut)
                    ShowFadeMenu(clipHit.Clip, clipHit.Part == ClipPart.FadeIn);
                else
                    ShowClipMenu(clipHit.Clip, scale.Time(position.X));
            }
            e.Handled = true;
            return;
        }
        if (!pointer.Properties.IsLeftButtonPressed || controller.Locked) return;
        e.Handled = true;

        // Per-gesture state is reset before hit-testing, so nothing from the previous gesture
        // carries over.
        start = position;
        moved = false;
        editing = false;
        dragIndex = null;
        if (TimelineMath.HitTest(Placements(), position.X, position.Y, Options) is { } hit)
        {
            this.hit = hit;
            switch (hit.Part)
            {
                // A body drag starts reporting at the press itself, with Alt passed on.
                case ClipPart.Body:
                    gesture = Gesture.Clip;
                    controller.ClipDragChanged(Pointer(position, e.KeyModifiers.HasFlag(KeyModifiers.Alt)));
                    break;
                case ClipPart.FadeIn or ClipPart.FadeOut:
                    gesture = Gesture.Fade;
                    break;
                case ClipPart.VolumePoint or ClipPart.PanPoint:
                    gesture = Gesture.Keyframe;
                    // A double click on a point deletes it at once and leaves no gesture running,
                    // so the pointer is never captured.
                    if (e.ClickCount >= 2)
                    {
                        controller.DeleteEnvelopePoint(hit.Clip.Id, hit.Part == ClipPart.PanPoint, hit.Index);
                        gesture = Gesture.None;
                        return;
                    }
                    break;
                // All other hit parts, such as envelope lines, go to EnvelopeLine.
                default:
                    gesture = Gesture.EnvelopeLine;
                    break;
            }
        }
        else
        {
            // In compact mode a press below the last row is ignored; in detailed mode any y starts
            // a lane drag.
            if (!detailed && TimelineMath.RowAt(position.Y, rowHeight, RowCount) is null) return;
            gesture = Gesture.Lane;
            gestureLane = detailed ? null : controller.Session.Lanes[TimelineMath.RowAt(position.Y, rowHeight, RowCount)!.Value].Id;
            var time = scale.Time(position.X);
            // A lane drag opens with a zero-length range at the pressed time and a zero pixel
            // offset.
            controller.LaneDragChanged(gestureLane, time, time, 0);
        }

        // Capture keeps moves and the release coming to this canvas even outside its bounds.
        e.Pointer.Capture(this);
    }

    /// <summary>
    /// PointerX is reported on every move, whether or not a gesture is running.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        PointerX?.Invoke(position.X);

        if (gesture == Gesture.None)
        {
            UpdateHover(position);
            return;
        }

        var dx = position.X - start.X;
        var deltaY = position.Y - start.Y;
        var distance = Math.Sqrt(dx * dx + deltaY * deltaY);
        // moved latches once the pointer is at least 1 px from the press point.
        if (distance >= 1) moved = true;
        // Whether the pan or the volume envelope is edited follows the part hit at press.
        var pan = hit.Part is ClipPart.PanPoint or ClipPart.PanLine;

        switch (gesture)
        {
            case Gesture.Clip:
                controller.ClipDragChanged(Pointer(position, e.KeyModifiers.HasFlag(KeyModifiers.Alt)));
                break;
            case Gesture.Lane:
                // The lane drag keeps the press time as one end and also passes the raw x offset.
                controller.LaneDragChanged(gestureLane, scale.Time(start.X), scale.Time(position.X), dx);
                break;
            // The first real move opens the fade drag once, then sets the fade from x relative to
            // the clip's current left edge.
            case Gesture.Fade when moved:
            {
                var fadeIn = hit.Part == ClipPart.FadeIn;
                if (!editing) { editing = true; controller.BeginFadeDrag(fadeIn); }
                var fadeTrack = controller.Session.TrackWithId(hit.Clip.Id) ?? hit.Clip;
                var localX = position.X - TimelineMath.ClipX(fadeTrack, scale);
                var fadeSeconds = TimelineMath.FadeSeconds(fadeTrack, fadeIn, localX, scale.PixelsPerSecond);
                if (fadeIn) controller.SetFadeLive(fadeTrack.Id, fadeSeconds, null);
                else controller.SetFadeLive(fadeTrack.Id, null, fadeSeconds);
                // The label shows the value the session holds after SetFadeLive, read back, not
                // the requested one; it is anchored 22 px below the band top.
                var tracked = controller.Session.TrackWithId(fadeTrack.Id);
                var sec = (fadeIn ? tracked?.FadeIn : tracked?.FadeOut) ?? 0;
                var liveInSeconds = sec.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                label = (fadeIn ? Loc.L("Нарастание {0} с", liveInSeconds) : Loc.L("Затухание {0} с", liveInSeconds), new Point(position.X, hit.Row * rowHeight + TimelineMath.Inset + 22));
                InvalidateVisual();
                break;
            }
            // The point is adopted for dragging on the first move after press, which also opens
            // one automation edit.
            case Gesture.Keyframe when moved:
                if (dragIndex is null)
                {
                    editing = true;
                    dragIndex = hit.Index;
                    controller.BeginAutomationEdit(pan ? Loc.L("Точка панорамы") : Loc.L("Точка громкости"));
                }
                MoveDragged(position, pan);
                break;
            case Gesture.EnvelopeLine:
                if (dragIndex is null)
                {
                    // A new point is inserted only after more than 3 px of travel, at the press
                    // position, and then follows the pointer; smaller moves leave the release to
                    // count as a click.
                    if (distance <= 3) break;
                    InsertPoint(start, pan);
                }
                MoveDragged(position, pan);
                break;
        }
    }

    /// <summary>Время внутри клипа и значение огибающей под указанной точкой холста.</summary>
    private (double Time, double Value) EnvelopeAt(Point position, bool pan)
    {
        // x is converted to time inside the clip, and y, made relative to the row top, to an
        // envelope value.
        var track = controller.Session.TrackWithId(hit.Clip.Id) ?? hit.Clip;
        var localX = position.X - TimelineMath.ClipX(track, scale);
        return (TimelineMath.ClipTime(track, localX, scale.PixelsPerSecond),
            TimelineMath.EnvelopeValue(position.Y - hit.Row * rowHeight, pan, rowHeight));
    }

    private void InsertPoint(Point at, bool pan)
    {
        editing = true;
        controller.BeginAutomationEdit(pan ? Loc.L("Точка панорамы") : Loc.L("Точка громкости"));
        var (time, value) = EnvelopeAt(at, pan);
        // The controller returns the new point's index, and later moves drag that point.
        dragIndex = controller.InsertEnvelopePoint(hit.Clip.Id, pan, time, value);
    }

    private void MoveDragged(Point position, bool pan)
    {
        if (dragIndex is not { } index) return;
        var (time, value) = EnvelopeAt(position, pan);
        // After moving, the track is read again and the index bounds are checked before the label
        // is built from the stored point.
        controller.MoveEnvelopePoint(hit.Clip.Id, pan, index, time, value);
        if (controller.Session.TrackWithId(hit.Clip.Id) is { } newTrack)
        {
            var envelope = pan ? newTrack.PanEnvelope : newTrack.VolumeEnvelope;
            if (index >= 0 && index < envelope.Length)
            {
                var point = envelope[index];
                label = (Describe(point.Value, pan) + " · " + Texts.TimeLabel(point.Time),
                    new Point(TimelineMath.ClipX(newTrack, scale) + point.Time * scale.PixelsPerSecond, hit.Row * rowHeight + TimelineMath.EnvelopeY(point.Value, pan, rowHeight)));
                InvalidateVisual();
            }
        }
    }

    /// <summary>Подпись значения точки: децибелы для громкости, сторона и проценты для панорамы.</summary>
    public static string Describe(double value, bool pan) =>
        pan
            ? (Math.Abs(value) < 0.005 ? Loc.L("Центр") : $"{(value < 0 ? "L" : "R")} {Math.Abs(value) * 100:F0}%")
            : (value < 0 || (value == 0 && double.IsNegative(value)) ? "-" : "+") + Math.Abs(value).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " dB";

    /// <summary>
    /// The gesture is cleared before capture is released, so the capture loss that Capture(null)
    /// may cause finds no gesture and does not finish it twice.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (gesture == Gesture.None) return;
        var position = e.GetPosition(this);
        var ending = gesture;
        gesture = Gesture.None;
        e.Pointer.Capture(null);
        Finish(ending, position, e.KeyModifiers);
        UpdateHover(position);
    }

    /// <summary>
    /// Losing capture cancels the gesture; Finish gets the press point and no modifiers.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (gesture == Gesture.None) return;
        var ending = gesture;
        gesture = Gesture.None;
        Finish(ending, start, KeyModifiers.None, cancelled: true);
    }

    /// <summary>
    /// Closes the controller side of the gesture, then resets the drag state and raises
    /// GestureEnded; a fade drag has no closing call here.
    /// </summary>
    private void Finish(Gesture ending, Point position, KeyModifiers modifiers, bool cancelled = false)
    {
        var pan = hit.Part is ClipPart.PanPoint or ClipPart.PanLine;
        switch (ending)
        {
            case Gesture.Clip:
                controller.ClipDragEnded();
                break;
            case Gesture.Lane:
                controller.LaneDragEnded();
                break;
            case Gesture.Keyframe:
                // A keyframe press with Alt and no movement deletes the point.
                if (!moved && !cancelled && modifiers.HasFlag(KeyModifiers.Alt))
                    controller.DeleteEnvelopePoint(hit.Clip.Id, pan, hit.Index);
                break;
            case Gesture.EnvelopeLine:
                // An envelope line released without a drag: Ctrl or Meta adds a point at the press
                // position, and otherwise the press counts as a click at that time.
                if (dragIndex is null && !cancelled)
                {
                    if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta))
                    {
                        var (time, value) = EnvelopeAt(start, pan);
                        controller.AddEnvelopePoint(hit.Clip.Id, pan, time, value);
                    }
                    else
                    {
                        var track = controller.Session.TrackWithId(hit.Clip.Id) ?? hit.Clip;
                        // Example: clip start 4 s and a press 150 px right of its left edge at 100
                        // px/s gives 5.5 s.
                        controller.ClickClipAt(track.Id, track.Start + (start.X - TimelineMath.ClipX(track, scale)) / scale.PixelsPerSecond);
                    }
                }
                break;
        }
        dragIndex = null;
        editing = false;
        if (label is not null) { label = null; InvalidateVisual(); }
        GestureEnded?.Invoke();
    }

    /// <summary>
    /// PointerX gets null when the pointer leaves; the cursor is kept during a drag, since capture
    /// still delivers moves.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        PointerX?.Invoke(null);
        if (gesture == Gesture.None) Cursor = Cursor.Default;
    }

    private void UpdateHover(Point position)
    {
        // A locked controller shows the default cursor and no tooltip.
        if (controller.Locked)
        {
            Cursor = Cursor.Default;
            SetTip(null);
            return;
        }
        var hovered = TimelineMath.HitTest(Placements(), position.X, position.Y, Options);
        // The resize cursor appears only on a body hit that reports an edge.
        Cursor = hovered switch
        {
            { Part: ClipPart.Body, Edge: not null } => resize,
            { Part: ClipPart.FadeIn or ClipPart.FadeOut or ClipPart.PanPoint or ClipPart.VolumePoint } => hand,
            _ => Cursor.Default,
        };
        // The tooltip depends on the part under the pointer; body hints change with the view and
        // tool, a hit on any other part shows none, and empty space shows the lane hints.
        SetTip(hovered switch
        {
            { Part: ClipPart.FadeIn } => Loc.L("Нарастание: тяните вправо; правый щелчок — форма кривой"),
            { Part: ClipPart.FadeOut } => Loc.L("Затухание: тяните влево; правый щелчок — форма кривой"),
            { Part: ClipPart.VolumeLine } => Loc.L("Громкость: перетаскивание или Ctrl-щелчок — новая точка"),
            { Part: ClipPart.PanLine } => Loc.L("Панорама: перетаскивание или Ctrl-щелчок — новая точка"),
            { Part: ClipPart.VolumePoint or ClipPart.PanPoint } => PointTip(hovered!.Value),
            { Part: ClipPart.Body } => detailed
                ? Loc.L("Перетаскивание — выделение; Alt + перетаскивание — сдвиг клипа по времени")
                : controller.TimelineTool == TimelineTool.Razor
                    ? Loc.L("Щелчок — разделить клип")
                    : controller.TimelineTool == TimelineTool.Select
                        ? Loc.L("Перетаскивание — выделение; Alt + перетаскивание или инструмент «Перемещение» — сдвиг клипа по времени и на другую дорожку; край клипа — обрезка")
                        : Loc.L("Щелчок — выбрать клип; перетаскивание — переместить; край — обрезать; T — выделить время; R — разделить"),
            { } => null,
            _ => detailed
                ? Loc.L("Перетаскивание — выделение времени")
                : Loc.L("Щелчок — курсор и выбор дорожки; перетаскивание — выделение времени"),
        });
    }

    /// <summary>Значение, время и способ удаления точки, под которой стоит указатель.</summary>
    private static string PointTip(ClipHit hit)
    {
        var pan = hit.Part == ClipPart.PanPoint;
        var envelope = pan ? hit.Clip.PanEnvelope : hit.Clip.VolumeEnvelope;
        // The pressed snapshot's envelope is used; an index out of range gives an empty tip.
        if (hit.Index < 0 || hit.Index >= envelope.Length) return "";
        var point = envelope[hit.Index];
        return Loc.L("{0} · {1}. Alt-щелчок или двойной щелчок — удалить", Describe(point.Value, pan), Texts.TimeLabel(point.Time));
    }

    private void SetTip(string? text)
    {
        // Identical text is not set on the tooltip again.
        if (text == tip) return;
        tip = text;
        ToolTip.SetTip(this, text);
    }

    private void ShowClipMenu(Track clip, double time)
    {
        // The press is first recorded as a click at that time, then the menu is built; Split is
        // enabled only for a time strictly inside the clip.
        controller.ClickClipAt(clip.Id, time);
        var menu = new ContextMenu();
        void Add(string title, System.Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add(Loc.L("Разделить в позиции курсора"), controller.Split, time > clip.Start && time < clip.End);
        Add(Loc.L("Дублировать клип"), controller.DuplicateClip, controller.CanDuplicateClip);
        Add(Loc.L("Волна"), () => { controller.SwitchMode(EditorMode.Waveform); }, true);
        menu.Items.Add(new Separator());
        Add(Loc.L("Удалить клип"), controller.RemoveClip);
        menu.Open(this);
    }

    /// <summary>Меню мягкого края: выбор формы кривой и удаление нарастания или затухания.</summary>
    private void ShowFadeMenu(Track clip, bool fadeIn)
    {
        // The current curve is ticked, and each item sends the chosen curve for this clip's
        // fade-in or fade-out.
        var selected = fadeIn ? clip.FadeInCurve : clip.FadeOutCurve;
        var menu = new ContextMenu();
        foreach (var curve in FadeCurveInfo.All)
        {
            var item = new MenuItem { Header = FadeCurveInfo.Title(curve), Icon = curve == selected ? new IconView { Icon = "checkmark", Foreground = Paint.Primary, Width = 12, Height = 12 } : null };
            item.Click += (_, _) => controller.SetFadeCurve(clip.Id, fadeIn, curve);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = fadeIn ? Loc.L("Убрать нарастание") : Loc.L("Убрать затухание") };
        remove.Click += (_, _) => controller.RemoveFade(clip.Id, fadeIn);
        menu.Items.Add(remove);
        menu.Open(this);
    }
}
