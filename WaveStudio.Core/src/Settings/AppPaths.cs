/*
 * Picks per-user storage folders based on the operating system. Windows uses the roaming and local
 * app-data folders, macOS uses Application Support under the home folder, and other systems use
 * the app-data folder, which is created if missing. Settings, favorites and recent lists all live
 * in the data folder. Recovery files go to the local folder, which is the data folder everywhere
 * except Windows.
 */
namespace WaveStudio.Core.Settings;

public static class AppPaths
{
    public static string DataDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wave Studio")
        : OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "Wave Studio (Windows port)")
            // Create: without it the path is empty where ~/.config does not exist yet, and the
            // files would land in the working folder.
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "Wave Studio");
    public static string LocalDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wave Studio")
        : DataDirectory;
    /// <summary>
    /// On Windows, recovery files go to the local app-data folder rather than the roaming one.
    /// </summary>
    public static string RecoveryDirectory => LocalDirectory;
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string FavoritesFile => Path.Combine(DataDirectory, "Favorites.json");
    public static string RecentFile => Path.Combine(DataDirectory, "Recent.json");
}
