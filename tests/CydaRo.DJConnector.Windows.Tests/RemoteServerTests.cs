/*
 * Runs a VirtualDJ RemoteServer on port 53732 over a router with RecordingTransport, and checks
 * its HTTP rules from the phone's side. A new server and settings file are built for each test and
 * the server is disposed after it. Pairing with the router's code returns a token, and only
 * requests that carry that token reach status, command and script. Invalid decks, commands, volume
 * levels and bodies return 400, unknown routes return 404, and a server whose port was busy can be
 * started again once the port is free.
 */
using System.Net;
using System.Text.Json;
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows.Tests;

[Collection("Connector")]
public sealed class RemoteServerTests : IDisposable
{
    private const int Port = 53732;
    private readonly CommandRouter _router;
    private readonly RemoteServer _server;

    public RemoteServerTests()
    {
        SettingsStore settings = new(DjPlatform.VirtualDj, Path.Combine(TestSetup.Home, "server", $"{Guid.NewGuid():N}.json"));
        // Every send succeeds, so commands here change the expected state.
        _router = new CommandRouter(DjPlatform.VirtualDj, settings, new RecordingTransport());
        _server = new RemoteServer(DjPlatform.VirtualDj, _router);
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task APairedPhoneDrivesTheConnector()
    {
        using HttpClient anonymous = TestSetup.Client(Port);
        Assert.Contains("VirtualDJ", await anonymous.GetStringAsync("/"));
        using JsonDocument pair = await ReadAsync(await anonymous.PostJsonAsync("/api/pair", new { code = _router.PairingCode }));
        string token = pair.RootElement.GetProperty("token").GetString()!;

        using HttpClient phone = TestSetup.Client(Port, token);
        using JsonDocument status = await ReadAsync(await phone.GetAsync("/api/status"));
        // The device that just paired is the only one.
        Assert.Equal(1, status.RootElement.GetProperty("pairedDevices").GetInt32());

        using JsonDocument play = await ReadAsync(await phone.PostJsonAsync("/api/command", new { command = "play", deck = "right" }));
        Assert.Equal("playing", play.RootElement.GetProperty("expectedState").GetString());
        using JsonDocument volume = await ReadAsync(await phone.PostJsonAsync("/api/command", new { command = "volume", deck = "left", percent = 75 }));
        // 75 is an accepted level and is returned unchanged.
        Assert.Equal(75, volume.RootElement.GetProperty("volumePercent").GetInt32());

        (await phone.PostJsonAsync("/api/script", new { script = "[CUE] First dance" })).EnsureSuccessStatusCode();
        using JsonDocument script = await ReadAsync(await phone.GetAsync("/api/script"));
        Assert.Equal("[CUE] First dance", script.RootElement.GetProperty("script").GetString());
    }

    [Fact]
    public async Task RequestsOutsideTheRulesAreRefused()
    {
        using HttpClient anonymous = TestSetup.Client(Port);
        // Picks a six-digit code that cannot equal the current one.
        string wrongCode = _router.PairingCode == "000000" ? "000001" : "000000";
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostJsonAsync("/api/pair", new { code = wrongCode })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/status")).StatusCode);
        using HttpClient stranger = TestSetup.Client(Port, "not-a-paired-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/api/script")).StatusCode);

        using HttpClient phone = TestSetup.Client(Port, _router.Pair(_router.PairingCode));
        Assert.Equal(HttpStatusCode.BadRequest, (await phone.PostJsonAsync("/api/command", new { command = "play", deck = "middle" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await phone.PostJsonAsync("/api/command", new { command = "rewind", deck = "left" })).StatusCode);
        // 60 is not an accepted level, so it is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await phone.PostJsonAsync("/api/command", new { command = "volume", deck = "left", percent = 60 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await phone.PostJsonAsync("/api/script", new { title = "no script" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("/api/command")).StatusCode);
        // Routes are matched exactly, so a trailing slash gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("/api/status/")).StatusCode);
    }

    [Fact]
    public async Task AServerThatCouldNotStartStartsOnceThePortIsFree()
    {
        using RemoteServer second = new(DjPlatform.VirtualDj, _router);
        List<string> statuses = [];
        second.StatusChanged += statuses.Add;
        // The port is still held by _server, so this start fails and reports it.
        second.Start();
        _server.Stop();
        // The port is free now, so the same instance starts.
        second.Start();
        Assert.StartsWith("Remote server could not start", statuses[0]);
        Assert.StartsWith("Remote server ready", statuses[1]);
        using HttpClient anonymous = TestSetup.Client(Port);
        Assert.Contains("VirtualDJ", await anonymous.GetStringAsync("/"));
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }
}
