using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

/// <summary>
/// This build counts as ProductInfo's version and build. The same numbers appear in the messages
/// and the support link.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// The environment variable CYDARO_UPDATE_MANIFEST_URL, when set, points the check at another
    /// manifest, such as one served from this machine.
    /// </summary>
    private static Uri ManifestUri => new(Environment.GetEnvironmentVariable("CYDARO_UPDATE_MANIFEST_URL") is { Length: > 0 } url
        ? url
        : "https://vendor.example/updates/dj-connector-windows.json");
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A null manifest is thrown on purpose, so it takes the same failure path as a network
            // error.
            UpdateManifest manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(
                ManifestUri,
                new JsonSerializerOptions(JsonSerializerDefaults.Web),
                cancellationToken)
                ?? throw new InvalidOperationException();
            // Any manifest build above this build counts as newer. The download link may be null
            // if the manifest leaves it out.
            return manifest.LatestBuild > ProductInfo.Build
                ? new UpdateCheckResult(
                    $"Version v{manifest.LatestVersion} (Build {manifest.LatestBuild}) is available.",
                    manifest.DownloadUrl)
                : new UpdateCheckResult(
                    $"You’re up to date with v{ProductInfo.Version} (Build {ProductInfo.Build}).",
                    null);
        }
        catch
        {
            // Timeouts (15 s), cancellation, HTTP errors and bad JSON all end up here, with no
            // download link.
            return new UpdateCheckResult("Updates could not be checked right now. Check your internet connection and try again.", null);
        }
    }

    /// <summary>
    /// Shell execution opens the URL with the system's default handler.
    /// </summary>
    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public string SupportUrl =>
        $"https://vendor.example/contact-support.php?product={Uri.EscapeDataString(ProductInfo.SupportProduct)}" +
        $"&version={ProductInfo.Version}&build={ProductInfo.Build}&platform=windows&source=in-app";

    private sealed class UpdateManifest
    {
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; } = "";

        [JsonPropertyName("latest_build")]
        public int LatestBuild { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }
    }
}
