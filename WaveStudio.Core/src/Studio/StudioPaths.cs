/*
 * Derives the settings, favorites and recent-list file paths from one data directory, and builds a
 * default instance from AppPaths.
 */
using WaveStudio.Core.Settings;
using System.IO;

namespace WaveStudio.Core.Studio;

public sealed record StudioPaths(string Directory)
{
    public string Settings => Path.Combine(Directory, "settings.json");
    public string Favorites => Path.Combine(Directory, "Favorites.json");
    /// <summary>
    /// Unless set in an initializer, recovery files share the main data directory.
    /// </summary>
    public string RecoveryDirectory { get; init; } = Directory;
    public string Recent => Path.Combine(Directory, "Recent.json");

    public static StudioPaths Default => new(AppPaths.DataDirectory)
    {
        RecoveryDirectory = AppPaths.RecoveryDirectory
    };
}
