/*
 * Checks how the stores recover from bad files. A per-platform SettingsStore replaces an invalid
 * or malformed pairing code with a fresh six-digit one and writes it back, keeps the other fields
 * it could read, and throws without writing when the file is locked. GlobalSettingsStore falls
 * back to Serato DJ Pro when the file is missing, names an unknown platform or is not an object.
 */
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows.Tests;

[Collection("Connector")]
public sealed class SettingsTests
{
    [Fact]
    public void AnInvalidStoreGetsAFreshPairingCodeButALockedOneIsNotSavedOver()
    {
        string folder = Path.Combine(TestSetup.Home, "settings", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string broken = Path.Combine(folder, "broken.json");
        File.WriteAllText(broken, "{ not json");
        SettingsStore fromBroken = new(DjPlatform.SeratoDjPro, broken);
        // Unreadable JSON still yields a six-digit code, and that code is written back to the
        // file.
        Assert.Matches("^[0-9]{6}$", fromBroken.State.PairingCode);
        Assert.Contains(fromBroken.State.PairingCode, File.ReadAllText(broken));

        string shortCode = Path.Combine(folder, "short.json");
        File.WriteAllText(shortCode, """{ "pairingCode": "12a45", "pairedTokens": ["kept"], "weddingScript": "Vows" }""");
        // "12a45" is five characters with a letter, so it is replaced while the tokens and script
        // are kept.
        SettingsStore fromShortCode = new(DjPlatform.VirtualDj, shortCode);
        Assert.Matches("^[0-9]{6}$", fromShortCode.State.PairingCode);
        Assert.Equal(["kept"], fromShortCode.State.PairedTokens);
        Assert.Equal("Vows", fromShortCode.State.WeddingScript);

        string before = File.ReadAllText(shortCode);
        using (new FileStream(shortCode, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => new SettingsStore(DjPlatform.VirtualDj, shortCode));
        // The failed load left the file as it was.
        Assert.Equal(before, File.ReadAllText(shortCode));
    }

    [Fact]
    public void TheSelectedPlatformFallsBackToSeratoDjPro()
    {
        GlobalSettingsStore store = new();
        // Without a file the store falls back to Serato DJ Pro.
        File.Delete(AppPaths.GlobalSettingsPath);
        Assert.Equal(DjPlatform.SeratoDjPro, store.ReadSelectedPlatform());

        store.SaveSelectedPlatform(DjPlatform.VirtualDj);
        Assert.Equal(DjPlatform.VirtualDj, store.ReadSelectedPlatform());
        File.WriteAllText(AppPaths.GlobalSettingsPath, """{ "selectedPlatform": "Turntable" }""");
        Assert.Equal(DjPlatform.SeratoDjPro, store.ReadSelectedPlatform());
        // A JSON array instead of an object also falls back.
        File.WriteAllText(AppPaths.GlobalSettingsPath, "[1, 2]");
        Assert.Equal(DjPlatform.SeratoDjPro, store.ReadSelectedPlatform());
        File.Delete(AppPaths.GlobalSettingsPath);
    }
}
