namespace WaveStudio.Core.Dsp;

public static class CenterModeInfo
{
    /// <summary>Localised display title for the centre mode.</summary>
    public static string Title(this CenterMode mode) => mode switch
    {
        CenterMode.Keep => Loc.L("Оставить центр"),
        _ => Loc.L("Убрать центр"),
    };
}
