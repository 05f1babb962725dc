namespace WaveStudio.Core.Studio;

/// <summary>A picker's filter: a title and the file extensions it shows, without dots.</summary>
public sealed record FileFilter(string Title, IReadOnlyList<string> Extensions)
{
    public static FileFilter Audio => new(Loc.L("Аудиофайлы"), ["wav", "flac", "aif", "aiff", "aifc", "mp3", "m4a", "aac", "ogg", "wma"]);
    public static FileFilter Projects => new(Loc.L("Проекты"), ["wavestudio"]);
    public static FileFilter AudioAndProjects => new(Loc.L("Аудио и проекты"), [.. Audio.Extensions, .. Projects.Extensions]);
}
