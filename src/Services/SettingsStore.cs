/*
 * Keeps each platform's settings (pairing code, paired tokens, script and MIDI output name) in a
 * JSON file, and the selected platform in a separate global file. SettingsStore loads its file
 * once when built and keeps the state in memory. It writes the whole state back after every
 * Update, and Read and Update run under one lock. Both stores write through a .tmp file that is
 * then moved over the target.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

public sealed class PlatformSettings
{
    public string PairingCode { get; set; } = "";
    public List<string> PairedTokens { get; set; } = [];
    public long ScriptRevision { get; set; }
    public string WeddingScript { get; set; } = "";
    public string MidiOutputName { get; set; } = "";
}

public sealed class SettingsStore
{
    /// <summary>
    /// Web defaults use camelCase property names and match names without regard to case when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _lock = new();

    public SettingsStore(DjPlatform platform, string? overridePath = null)
    {
        Path = overridePath ?? AppPaths.PlatformSettingsPath(platform);
        State = Load();
        // Any saved code that is not exactly six digits, such as an empty one on first run or
        // "12a456", is replaced and saved at once.
        if (State.PairingCode.Length != 6 || !State.PairingCode.All(char.IsDigit))
        {
            State.PairingCode = MakePairingCode();
            Save();
        }
    }

    public string Path { get; }
    public PlatformSettings State { get; private set; }

    public T Read<T>(Func<PlatformSettings, T> read)
    {
        // The delegate runs under the lock, but anything it returns, such as the token list, can
        // be used after the lock is released.
        lock (_lock) return read(State);
    }

    public void Update(Action<PlatformSettings> update)
    {
        lock (_lock)
        {
            // The state is saved even when the delegate changes nothing. If the delegate throws,
            // nothing is saved.
            update(State);
            SaveLocked();
        }
    }

    private PlatformSettings Load()
    {
        try
        {
            // A parse error falls back to defaults, which triggers a new pairing code. A read error
            // is thrown, so a locked or unreadable file is never saved over.
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<PlatformSettings>(File.ReadAllText(Path), JsonOptions) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    private void Save()
    {
        lock (_lock) SaveLocked();
    }

    private void SaveLocked()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Writing to a temp file and then moving it with overwrite means an interrupted write
        // leaves the previous file in place.
        string temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(State, JsonOptions));
        File.Move(temporary, Path, true);
    }

    /// <summary>
    /// Draws 0 to 999999 and pads it to six digits, so 42 becomes "000042".
    /// </summary>
    public static string MakePairingCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}

public sealed class GlobalSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// A missing file, unreadable JSON, a missing key or an unknown name all fall back to
    /// SeratoDjPro. The name match ignores case.
    /// </summary>
    public DjPlatform ReadSelectedPlatform()
    {
        try
        {
            if (!File.Exists(AppPaths.GlobalSettingsPath)) return DjPlatform.SeratoDjPro;
            Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AppPaths.GlobalSettingsPath), JsonOptions);
            return values is not null
                && values.TryGetValue("selectedPlatform", out string? value)
                && Enum.TryParse(value, true, out DjPlatform platform)
                    ? platform
                    : DjPlatform.SeratoDjPro;
        }
        catch { return DjPlatform.SeratoDjPro; }
    }

    public void SaveSelectedPlatform(DjPlatform platform)
    {
        Directory.CreateDirectory(AppPaths.ProductFolder);
        string temporary = AppPaths.GlobalSettingsPath + ".tmp";
        // Only the selectedPlatform key is written, which replaces whatever else the file held.
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["selectedPlatform"] = platform.ToString()
        }, JsonOptions));
        File.Move(temporary, AppPaths.GlobalSettingsPath, true);
    }
}
