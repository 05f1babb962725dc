namespace WaveStudio.Core.Model;

/// <summary>Names and titles of the fade shapes.</summary>
public static class FadeCurveInfo
{
    public static IReadOnlyList<FadeCurve> All { get; } = Enum.GetValues<FadeCurve>();

    /// <summary>The stored name: lower case.</summary>
    public static string RawName(this FadeCurve curve) => curve.ToString().ToLowerInvariant();

    /// <summary>An unknown or absent name yields null.</summary>
    public static FadeCurve? FromRawName(string? raw)
        => All.Cast<FadeCurve?>().FirstOrDefault(c => c!.Value.RawName() == raw);

    public static string Title(this FadeCurve curve) => curve switch
    {
        FadeCurve.Logarithmic => Loc.L("Логарифмическая"),
        FadeCurve.Cosine => Loc.L("S-образная"),
        _ => Loc.L("Линейная"),
    };
}
