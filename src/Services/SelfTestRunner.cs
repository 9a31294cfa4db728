/*
 * Runs an end-to-end check of the connector for Serato DJ Pro and then VirtualDJ, and returns 0 on
 * success or 1 on failure. For each platform it builds a settings store in a throwaway temp
 * folder, a router over a fake transport that only records actions, and checks pairing, script
 * storage and the deck commands. It then starts the HTTP server and repeats pairing, status,
 * command and script calls over loopback. Every check goes through Require, so the first failed
 * condition throws and skips all later checks. The temp folder is deleted at the end, and any
 * delete error is ignored.
 */
using System.Net;
using System.Text.Json;
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

public static class SelfTestRunner
{
    public static async Task<int> RunAsync()
    {
        // A fresh GUID folder keeps each run's settings files apart from other runs and from the
        // real settings location.
        string folder = Path.Combine(Path.GetTempPath(), $"gq-cue-test-{Guid.NewGuid():N}");
        try
        {
            foreach (DjPlatform platform in new[] { DjPlatform.SeratoDjPro, DjPlatform.VirtualDj })
            {
                // The override path points the store at the temp folder, so real pairing codes and
                // tokens are never read or changed.
                SettingsStore settings = new(platform, Path.Combine(folder, $"{platform}-settings.json"));
                using FakeTransport transport = new();
                CommandRouter router = new(platform, settings, transport);
                Require(router.PairingCode.Length == 6, $"{platform} pairing code");
                // The second branch covers the one-in-a-million case where the random code really
                // is 000000, so pairing with it succeeds.
                Require(router.Pair("000000") == null || router.PairingCode == "000000", $"{platform} wrong pairing code rejected");
                string? token = router.Pair(router.PairingCode);
                Require(token is not null && router.IsAuthorized(token), $"{platform} pairing token");
                Require(router.UpdateWeddingScript("[CUE] Grand Entrance") > 0 && router.WeddingScriptSnapshot().Text.Contains("Grand Entrance"), $"{platform} script storage");
                // Play and then pause go to the same left deck. The states checked here are the
                // ones the router reports back.
                CommandResult play = await router.HandleAsync(RemoteCommand.Play, DeckSide.Left);
                Require(play.Ok && play.ExpectedState == "playing", $"{platform} play state");
                CommandResult pause = await router.HandleAsync(RemoteCommand.Pause, DeckSide.Left);
                Require(pause.Ok && pause.ExpectedState == "paused", $"{platform} pause state");
                CommandResult next = await router.HandleAsync(RemoteCommand.PlayNext, DeckSide.Right);
                Require(next.Ok && next.ExpectedState == "playing", $"{platform} play next sequence");
                CommandResult volume = await router.HandleVolumeAsync(50, DeckSide.Right);
                // HandleVolumeAsync can return null, so the check compares Ok to true instead of
                // reading it directly.
                Require(volume?.Ok == true && volume.VolumePercent == 50, $"{platform} volume");
                // This counts entries the fake transport recorded across the commands above. How
                // many actions each command sends is up to the router.
                Require(transport.Actions.Count >= 5, $"{platform} transport actions");
                // The pattern accepts ports 1025 through 65535.
                Require(ProductInfo.Port(platform) is > 1024 and < 65536, $"{platform} product configuration");
                // The server test reuses this router, so its pairing code and stored script carry
                // over into the HTTP checks.
                await TestServerAsync(platform, router);
            }

            Console.WriteLine("PASS DORNEVAN Bunny DJ Connector Windows Serato and VirtualDJ self-test");
            return 0;
        }
        catch (Exception error)
        {
            // Printing the whole exception shows the Require label, such as "VirtualDj volume", as
            // its message.
            Console.Error.WriteLine($"FAIL {error}");
            return 1;
        }
        finally { try { Directory.Delete(folder, true); } catch { } }
    }

    private static void Require(bool condition, string name)
    {
        if (!condition) throw new InvalidOperationException(name);
    }

    private static async Task TestServerAsync(DjPlatform platform, CommandRouter router)
    {
        using RemoteServer server = new(platform, router);
        // Only status messages that mention a failure are printed. All other status changes are
        // dropped.
        server.StatusChanged += message =>
        {
            if (message.Contains("failed", StringComparison.OrdinalIgnoreCase))
                Console.Error.WriteLine($"SERVER {platform}: {message}");
        };
        server.Start();
        using HttpClient client = new() { BaseAddress = new Uri($"http://127.0.0.1:{ProductInfo.Port(platform)}") };
        Require((await client.GetStringAsync("/")).Contains(ProductInfo.PlatformName(platform), StringComparison.Ordinal), $"{platform} root endpoint");
        // No bearer header is set yet, so the status endpoint must refuse with 401.
        Require((await client.GetAsync("/api/status")).StatusCode == HttpStatusCode.Unauthorized, $"{platform} authorization required");
        HttpResponseMessage pair = await PostJsonAsync(client, "/api/pair", new { code = router.PairingCode });
        Require(pair.IsSuccessStatusCode, $"{platform} API pairing");
        using JsonDocument pairDocument = JsonDocument.Parse(await pair.Content.ReadAsStringAsync());
        // A missing token string becomes empty, and the next check then fails with "API token".
        string token = pairDocument.RootElement.GetProperty("token").GetString() ?? "";
        Require(!string.IsNullOrWhiteSpace(token), $"{platform} API token");
        // Every later request on this client carries the bearer token from the pairing response.
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Require((await client.GetAsync("/api/status")).IsSuccessStatusCode, $"{platform} status endpoint");
        Require((await PostJsonAsync(client, "/api/command", new { command = "stop", deck = "left" })).IsSuccessStatusCode, $"{platform} command endpoint");
        Require((await PostJsonAsync(client, "/api/script", new { script = "Wedding entrance\n[CUE] First dance" })).IsSuccessStatusCode, $"{platform} script save endpoint");
        Require((await client.GetStringAsync("/api/script")).Contains("[CUE] First dance", StringComparison.Ordinal), $"{platform} script read endpoint");
    }

    private static Task<HttpResponseMessage> PostJsonAsync(HttpClient client, string path, object value)
    {
        // The anonymous object's property names, such as code, command, deck and script, become
        // the JSON field names as written.
        ByteArrayContent content = new(JsonSerializer.SerializeToUtf8Bytes(value));
        content.Headers.ContentType = new("application/json");
        return client.PostAsync(path, content);
    }

    /// <summary>
    /// Reports itself as always ready and records each send as deck:action:value, for example
    /// "Right:SetVolume:50". A null value leaves the string ending in a colon.
    /// </summary>
    private sealed class FakeTransport : ICommandTransport
    {
        public List<string> Actions { get; } = [];
        public string Status => "Ready";
        public bool IsReady => true;
        public IReadOnlyList<string> Choices => [];
        public string SelectedChoice => "Fake";
        public void Refresh() { }
        public bool Select(string choice) => true;
        public Task<bool> SendAsync(TransportAction action, DeckSide deck, int? value = null, CancellationToken cancellationToken = default)
        {
            Actions.Add($"{deck}:{action}:{value}");
            return Task.FromResult(true);
        }
        public string InstallOrSetup() => "Ready";
        public void Dispose() { }
    }
}
