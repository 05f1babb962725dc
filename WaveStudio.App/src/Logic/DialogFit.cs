namespace WaveStudio.App.Logic;

/// <summary>Keeps a sheet window inside the screen's working area, title bar included.</summary>
public static class DialogFit
{
    /// <summary>Room the title bar takes, in layout units, before the window reports its frame.</summary>
    public const double TitleBar = 40;

    /// <summary>
    /// The tallest client area that fits the working area with the title bar, in layout units,
    /// never taller than <paramref name="maxHeight"/>: a 1080-pixel area at scaling 1.5 allows
    /// 680.
    /// </summary>
    public static double MaxClientHeight(double maxHeight, double workingAreaHeight, double scaling) =>
        Math.Max(0, Math.Min(maxHeight, workingAreaHeight / scaling - TitleBar));

    /// <summary>
    /// A window position, in pixels, that keeps the frame inside the area. A frame larger than
    /// the area keeps its top-left corner, and so its title bar, on screen.
    /// </summary>
    public static (int X, int Y) Clamp(int x, int y, int width, int height,
        int areaX, int areaY, int areaWidth, int areaHeight) =>
        (Math.Max(areaX, Math.Min(x, areaX + areaWidth - width)),
         Math.Max(areaY, Math.Min(y, areaY + areaHeight - height)));
}
