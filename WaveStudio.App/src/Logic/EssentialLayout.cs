using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Logic;

/// <summary>
/// Pure description of the Essential panel: which presets a sound type offers,
/// in what groups, and how the single amount of each renders.
/// </summary>
public static class EssentialLayout
{
    /// <summary>
    /// Types not listed explicitly fall through to the last arm, which offers a reverb row and
    /// ducking.
    /// </summary>
    public static IReadOnlyList<EssentialSection> Sections(SoundType type) => type switch
    {
        SoundType.Dialogue => new[]
        {
            new EssentialSection(Loc.L("Восстановление#repair"), new[]
            {
                EssentialRow.Of(EssentialOption.ReduceNoise, Loc.L("Адаптивное шумоподавление по самым тихим участкам")),
                EssentialRow.Of(EssentialOption.ReduceRumble, Loc.L("Срез низких частот ниже 100 Гц")),
                EssentialRow.Of(EssentialOption.RemoveHum, Loc.L("Частота сети 50 или 60 Гц определяется автоматически")),
                EssentialRow.Of(EssentialOption.Deess, Loc.L("Де-эссер для шипящих")),
            }),
            new EssentialSection(Loc.L("Чёткость"), new[]
            {
                EssentialRow.Of(EssentialOption.Dynamics, Loc.L("Компрессор выравнивает громкость фраз")),
                EssentialRow.Of(EssentialOption.Eq, Loc.L("Тембральный пресет для голоса")),
                EssentialRow.Of(EssentialOption.Enhance, Loc.L("Подъём разборчивости в районе 3 кГц")),
            }),
        },
        SoundType.Music => new[]
        {
            new EssentialSection(Loc.L("Приглушение"), new[] { EssentialRow.Duck }),
        },
        SoundType.Effects => new[]
        {
            new EssentialSection(Loc.L("Творческие"), new[] { EssentialRow.Of(EssentialOption.Reverb, Loc.L("Небольшая комната")) }),
            new EssentialSection(Loc.L("Панорама"), new[] { EssentialRow.Of(EssentialOption.Panorama, Loc.L("Положение звука в стерео: влево или вправо")) }),
        },
        _ => new[]
        {
            new EssentialSection(Loc.L("Творческие"), new[] { EssentialRow.Of(EssentialOption.Reverb, Loc.L("Большой зал")) }),
            new EssentialSection(Loc.L("Приглушение"), new[] { EssentialRow.Duck }),
        },
    };

    /// <summary>Slider range of one amount; panorama goes through the middle.</summary>
    public static (double Low, double High) AmountRange(EssentialOption option)
    {
        // Panorama is signed so that zero sits at the slider's centre. Every other amount runs
        // from 0 to 10.
        return option == EssentialOption.Panorama ? (-10, 10) : (0, 10);
    }

    /// <summary>Live readout: one decimal, or the stereo side for panorama.</summary>
    public static string AmountText(EssentialOption option, double amount) =>
        option == EssentialOption.Panorama ? PanelText.Panorama(amount) : PanelText.F(amount, 1);

    /// <summary>Target title naming the unit the amount reads in.</summary>
    public static string TargetTitle(double lufs) => PanelText.F(lufs, 0) + " LUFS";
}
