/*
 * Tests the update check against a local HTTP server. Each test passes a manifest body, or null,
 * to CheckAgainstAsync. That method calls ServeManifest, which sets CYDARO_UPDATE_MANIFEST_URL to
 * a free loopback port and serves the body there once. The test then asserts on the message and
 * download link that UpdateService.CheckAsync returns. The environment variable is cleared after
 * every check.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows.Tests;

/// <summary>
/// The environment variable is process-wide, and xUnit does not run tests in the same collection in
/// parallel, so checks in this collection cannot redirect each other.
/// </summary>
[Collection("Connector")]
public sealed class UpdateServiceTests
{
    [Fact]
    public async Task ANewerBuildComesWithItsLink()
    {
        UpdateCheckResult result = await CheckAgainstAsync("""{ "latest_version": "1.1.0", "latest_build": 2, "download_url": "http://127.0.0.1/new.zip" }""");
        Assert.Equal("Version v1.1.0 (Build 2) is available.", result.Message);
        Assert.Equal("http://127.0.0.1/new.zip", result.DownloadUrl);
    }

    [Fact]
    public async Task BuildOneIsUpToDateWithoutALink()
    {
        // Version 1.0.0 build 1 counts as current, so the result carries no link even though the
        // manifest supplies one.
        UpdateCheckResult result = await CheckAgainstAsync("""{ "latest_version": "1.0.0", "latest_build": 1, "download_url": "http://127.0.0.1/same.zip" }""");
        Assert.Equal("You’re up to date with v1.0.0 (Build 1).", result.Message);
        Assert.Null(result.DownloadUrl);
    }

    [Fact]
    public async Task ABadManifestOrNoServerCannotBeChecked()
    {
        const string Failed = "Updates could not be checked right now. Check your internet connection and try again.";
        Assert.Equal(Failed, (await CheckAgainstAsync("<html>not a manifest</html>")).Message);
        // A null body leaves nothing listening, so the connection fails and yields the same
        // message as an unparsable body.
        Assert.Equal(Failed, (await CheckAgainstAsync(null)).Message);
    }

    private static async Task<UpdateCheckResult> CheckAgainstAsync(string? body)
    {
        using HttpListener listener = ServeManifest(body);
        // The finally block clears the variable even when the check throws, so a later test cannot
        // reach a port left over from this one.
        try { return await new UpdateService().CheckAsync(); }
        finally { Environment.SetEnvironmentVariable("CYDARO_UPDATE_MANIFEST_URL", null); }
    }

    /// <summary>
    /// Points the update check at a free port on 127.0.0.1 and serves body there once as the
    /// manifest; with no body nothing listens on the port.
    /// </summary>
    internal static HttpListener ServeManifest(string? body)
    {
        // Binding to port 0 lets the OS choose a free port, which is then read back.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The probe is stopped so that HttpListener can take the port it found.
        probe.Stop();
        Environment.SetEnvironmentVariable("CYDARO_UPDATE_MANIFEST_URL", $"http://127.0.0.1:{port}/manifest.json");
        HttpListener listener = new();
        // The listener is neither given a prefix nor started, so requests to the port are refused.
        if (body is null) return listener;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Only the first incoming request is answered, in the background.
        _ = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response completes it, so the client receives the whole body.
            context.Response.Close();
        });
        return listener;
    }
}
