using WaveStudio.Core;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Logic;

/// <summary>A titled group of rows of the Essential Sound panel.</summary>
public sealed record EssentialSection(string Title, IReadOnlyList<EssentialRow> Rows);

/// <summary>
/// One row of the Essential Sound panel: an option with its switch and amount, or — without an
/// option — the switch that ducks the track under dialogue.
/// </summary>
public sealed record EssentialRow(EssentialOption? Option, string Hint)
{
    /// <summary>An option's row, with the hint shown under it.</summary>
    public static EssentialRow Of(EssentialOption option, string hint) => new(option, hint);

    /// <summary>The ducking row.</summary>
    public static EssentialRow Duck => new(null, Loc.L("Громкость дорожки снижается, пока звучит диалог"));
}
