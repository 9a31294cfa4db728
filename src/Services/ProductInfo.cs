/*
 * Holds fixed product identity constants and per-platform lookups. Each lookup treats
 * DjPlatform.SeratoDjPro as one case and every other value as VirtualDJ, giving each its own port,
 * display name and MIDI device name.
 */
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

public static class ProductInfo
{
    public const string ProductName = "CydaRo DJ Connector";
    public const string Version = "1.0.0";
    public const int Build = 1;
    public const string UpdateManifestUrl = "https://connector-updates.example/updates/dj-connector-windows.json";
    public const string SupportProduct = "dj-connector";

    /// <summary>
    /// The two platforms get different ports, and any non-Serato value shares VirtualDJ's.
    /// </summary>
    public static int Port(DjPlatform platform) => platform == DjPlatform.SeratoDjPro ? 53_731 : 53_732;
    public static string PlatformName(DjPlatform platform) => platform == DjPlatform.SeratoDjPro ? "Serato DJ Pro" : "VirtualDJ";
    public static string MidiDeviceName(DjPlatform platform) =>
        platform == DjPlatform.SeratoDjPro ? "CydaRo DJ Connector Serato" : "CydaRo DJ Connector VirtualDJ";
}
