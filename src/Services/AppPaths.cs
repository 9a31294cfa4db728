/*
 * Resolves the per-user paths the connector uses. The local app-data folder is the base, with a
 * profile-relative fallback. A product folder under it holds the settings files and the bridge
 * command/result files, and a separate lookup picks the DJ software's data folder. Each property
 * recomputes its path on every read, and none of them creates a folder.
 */
using System.IO;

namespace CydaRo.DJConnector.Windows.Services;

public static class AppPaths
{
    public static string LocalAppData
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty or whitespace result from the special-folder lookup falls back to
            // .local/share under the user profile.
            if (!string.IsNullOrWhiteSpace(localAppData)) return localAppData;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
    }

    public static string ProductFolder => Path.Combine(LocalAppData, "CydaRo Software", "CydaRo DJ Connector");
    public static string GlobalSettingsPath => Path.Combine(ProductFolder, "connector-settings.json");

    /// <summary>
    /// Any platform other than DjPlatform.SeratoDjPro, including VirtualDj, maps to the virtualdj
    /// settings file name.
    /// </summary>
    public static string PlatformSettingsPath(Models.DjPlatform platform) =>
        Path.Combine(ProductFolder, platform == Models.DjPlatform.SeratoDjPro ? "serato-settings.json" : "virtualdj-settings.json");

    public static string BridgeCommandPath => Path.Combine(ProductFolder, "virtualdj-dj-connector-command.txt");
    public static string BridgeResultPath => Path.Combine(ProductFolder, "virtualdj-dj-connector-result.txt");

    public static string VirtualDjRoot
    {
        get
        {
            var candidates = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                candidates.Add(Path.Combine(LocalAppData, "VirtualDJ"));
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrWhiteSpace(documents)) candidates.Add(Path.Combine(documents, "VirtualDJ"));
            }
            else
            {
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "VirtualDJ"));
            }

            // First choice is a candidate that looks in use, meaning it holds a database.xml file
            // or a Plugins64 directory.
            var existing = candidates.FirstOrDefault(path =>
                File.Exists(Path.Combine(path, "database.xml")) || Directory.Exists(Path.Combine(path, "Plugins64")));
            // Next is the first candidate that merely exists. If none exists, Windows takes the
            // last candidate (Documents when known, else the app-data one) and other systems take
            // their only one, so a path is returned even if it is absent.
            existing ??= candidates.FirstOrDefault(Directory.Exists) ?? (OperatingSystem.IsWindows() ? candidates[^1] : candidates[0]);
            return existing;
        }
    }
}
