using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(CydaRo.DJConnector.Windows.Tests.TestSetup))]

namespace CydaRo.DJConnector.Windows.Tests;

/// <summary>
/// Points HOME and XDG_DATA_HOME at a temporary folder before any test runs, so no test touches
/// the real user's settings, and starts the program's App headless for [AvaloniaFact] tests.
/// </summary>
public static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), $"dj-connector-tests-{Guid.NewGuid():N}");

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // .NET passes over an XDG_DATA_HOME that does not exist, so it is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static HttpClient Client(int port, string? token = null)
    {
        HttpClient client = new() { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(10) };
        if (token is not null) client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>
    /// Posts value as JSON with a Content-Length, as the phone app and the self-test do; the
    /// server reads no chunked bodies.
    /// </summary>
    public static Task<HttpResponseMessage> PostJsonAsync(this HttpClient client, string path, object value) =>
        client.PostAsync(path, new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json"));
}

/// <summary>
/// Everything that starts a RemoteServer or uses the shared settings and bridge files runs here,
/// one test at a time, because the ports and files are shared.
/// </summary>
[CollectionDefinition("Connector", DisableParallelization = true)]
public sealed class ConnectorCollection;
