using System.Globalization;

namespace WaveStudio.Core.Dsp;

/// <summary>
/// Stereo-only transformations. Each variant describes one user-visible
/// behaviour and its UI menu label.
/// </summary>
public abstract record ChannelOperation
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so the set of
    /// operations is closed and Title can switch over all of them.
    /// </summary>
    private ChannelOperation() { }

    /// <summary>
    /// Width shows Amount scaled to a percent with no decimals, formatted with the invariant
    /// culture; 1.255 displays as "126". Center uses the "extract" label only for
    /// CenterMode.Keep, and every other mode gets the "remove" label.
    /// </summary>
    public string Title => this switch
    {
        SwapChannels => Loc.L("Поменять местами Л/П"),
        MonoSum => Loc.L("Моно (сумма)"),
        LeftToBothChannels => Loc.L("Левый в оба канала"),
        RightToBothChannels => Loc.L("Правый в оба канала"),
        InvertLeftChannel => Loc.L("Инвертировать фазу левого"),
        Width w => Loc.L("Ширина стереобазы {0}%", (w.Amount * 100.0).ToString("F0", CultureInfo.InvariantCulture)),
        Center c => c.Settings.Mode == CenterMode.Keep ? Loc.L("Извлечь центр") : Loc.L("Убрать центр"),
        _ => ""
    };

    // ── Fixed-behaviour singletons ────────────────────────────────────────────
    public static readonly ChannelOperation Swap = new SwapChannels();
    /// <summary>
    /// These records have no fields and compare by value, so a freshly constructed MonoSum equals
    /// Mono.
    /// </summary>
    public static readonly ChannelOperation Mono = new MonoSum();
    public static readonly ChannelOperation LeftToBoth = new LeftToBothChannels();
    public static readonly ChannelOperation RightToBoth = new RightToBothChannels();
    public static readonly ChannelOperation InvertLeft = new InvertLeftChannel();

    /// <summary>
    /// Swaps the two channels (Л↔П).
    /// </summary>
    public sealed record SwapChannels : ChannelOperation;

    /// <summary>
    /// Mono sum of both channels.
    /// </summary>
    public sealed record MonoSum : ChannelOperation;

    /// <summary>
    /// Copies left channel into both output channels.
    /// </summary>
    public sealed record LeftToBothChannels : ChannelOperation;

    /// <summary>
    /// Copies right channel into both output channels.
    /// </summary>
    public sealed record RightToBothChannels : ChannelOperation;

    /// <summary>
    /// Inverts the phase of the left channel.
    /// </summary>
    public sealed record InvertLeftChannel : ChannelOperation;

    /// <summary>
    /// Stereo width; <see cref="Amount"/> is a factor shown as a percentage.
    /// </summary>
    public sealed record Width(double Amount) : ChannelOperation;

    /// <summary>
    /// Extracts or removes the center component, depending on the settings.
    /// </summary>
    public sealed record Center(CenterExtractSettings Settings) : ChannelOperation;
}
