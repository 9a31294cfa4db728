/*
 * Drives the real MainWindow headlessly and checks that its view model moves the connector through
 * platform switches, deck commands, script sharing, pairing resets and update links. Open saves a
 * platform choice, shows a window and returns the view model the window created, and each test
 * closes its window so the remote server's port is freed for the next test. HTTP checks go to the
 * Serato port 53731 or the VirtualDJ port 53732, and the VirtualDJ side of the bridge is played by
 * BridgeResponder.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;
using CydaRo.DJConnector.Windows.ViewModels;
using CydaRo.DJConnector.Windows.Views;

namespace CydaRo.DJConnector.Windows.Tests;

/// <summary>
/// Each test opens the real MainWindow, which creates its view model and connector, and closes
/// it at the end, which stops the server.
/// </summary>
[Collection("Connector")]
public sealed class MainWindowViewModelTests
{
    [AvaloniaFact]
    public async Task TheModeSwitchIsSavedAndServedOnTheOtherPort()
    {
        var (window, viewModel) = Open(DjPlatform.SeratoDjPro);
        Assert.True(viewModel.IsSeratoMode);
        // This is the Serato transport's status text on the build the tests run on.
        Assert.Equal("MIDI output selection is available in the Windows build.", viewModel.SetupStatus);
        using HttpClient serato = TestSetup.Client(53731), virtualDj = TestSetup.Client(53732);
        Assert.Contains("Serato DJ Pro", await serato.GetStringAsync("/"));

        viewModel.SelectModeCommand.Execute("virtualdj");
        // The switch is read back through a separate store, which proves it was saved to disk.
        Assert.Equal(DjPlatform.VirtualDj, new GlobalSettingsStore().ReadSelectedPlatform());
        Assert.True(viewModel.IsVirtualDjMode && !viewModel.IsSeratoMode);
        Assert.EndsWith(":53732", viewModel.ManualAddress);
        Assert.Contains("VirtualDJ", await virtualDj.GetStringAsync("/"));
        // The Serato server was stopped by the switch, so its port no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => serato.GetStringAsync("/"));
        // Installs the VirtualDJ bridge, which the second window then reports as installed.
        viewModel.RunSetupCommand.Execute(null);
        window.Close();
        // Closing the window stops the VirtualDJ server as well.
        await Assert.ThrowsAsync<HttpRequestException>(() => virtualDj.GetStringAsync("/"));

        // Passing null saves nothing, so the window starts on the platform saved by the earlier
        // switch.
        var (next, nextViewModel) = Open(null);
        Assert.True(nextViewModel.IsVirtualDjMode);
        Assert.All([nextViewModel.SetupStatus, nextViewModel.ConnectionDetail], status => Assert.Equal("VirtualDJ bridge installed. Keep VirtualDJ open during the event.", status));
        next.Close();
    }

    [AvaloniaFact]
    public async Task DeckCommandsRunOnTheSelectedDeck()
    {
        var (window, viewModel) = Open(DjPlatform.SeratoDjPro);
        await viewModel.SendDeckCommand.ExecuteAsync("Play");
        Assert.Equal("The DJ software connection is not ready.", viewModel.StatusMessage);
        // The send failed, so the left deck keeps its starting "stopped" state.
        Assert.Equal("stopped", viewModel.LeftDeckState);

        viewModel.SelectModeCommand.Execute("virtualdj");
        // Removing the installed bridge makes setup report a fresh install.
        File.Delete(new VirtualDjBridgeTransport().InstalledBridgePath);
        viewModel.RunSetupCommand.Execute(null);
        Assert.Equal("VirtualDJ bridge installed. Restart VirtualDJ once.", viewModel.SetupStatus);
        viewModel.SelectDeckCommand.Execute("right");
        Assert.Equal(DeckSide.Right, viewModel.SelectedDeck);

        Task<string[]> answer = BridgeResponder.AnswerNextAsync("ok", "Deck 2 playing.");
        await viewModel.SendDeckCommand.ExecuteAsync("Play");
        // The third field of the request the bridge received is "2", the right deck.
        Assert.Equal("2", (await answer)[2]);
        Assert.Equal("playing", viewModel.RightDeckState);
        Assert.Equal("Play sent to the right deck.", viewModel.StatusMessage);
        // The bridge's reply text becomes the connection detail.
        Assert.Equal("Deck 2 playing.", viewModel.ConnectionDetail);

        answer = BridgeResponder.AnswerNextAsync("ok", "Deck 2 at 50%.");
        await viewModel.SetTalkOverLevelCommand.ExecuteAsync("50");
        // The level is set on the selected right deck, not the left.
        Assert.Equal("50%", viewModel.RightLevel);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheScriptIsSharedBothWaysAndResetRevokesTokens()
    {
        var (window, viewModel) = Open(DjPlatform.VirtualDj);
        viewModel.ScriptText = "Welcome\n[CUE] Grand entrance";
        viewModel.SaveScriptCommand.Execute(null);
        string token = await PairAsync(viewModel.PairingCode);
        using HttpClient phone = TestSetup.Client(53732, token);
        using JsonDocument script = JsonDocument.Parse(await phone.GetStringAsync("/api/script"));
        Assert.Equal("Welcome\n[CUE] Grand entrance", script.RootElement.GetProperty("script").GetString());

        (await phone.PostJsonAsync("/api/script", new { script = "[CUE] First dance" })).EnsureSuccessStatusCode();
        // The router's script event is posted to the UI thread, so the queued jobs must run before
        // ScriptText changes.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("[CUE] First dance", viewModel.ScriptText);

        string oldCode = viewModel.PairingCode;
        viewModel.ResetPairingCommand.Execute(null);
        // The reset revokes the token, so the phone's next request is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/api/status")).StatusCode);
        Assert.Equal(0, viewModel.PairedDeviceCount);
        Assert.NotEqual(oldCode, viewModel.PairingCode);
        Assert.NotNull(viewModel.QrCodeImage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateAndSupportLinksOpenInTheBrowser()
    {
        string log = Path.Combine(TestSetup.Home, "xdg-open.log");
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));
        string? path = Environment.GetEnvironmentVariable("PATH");
        // The stub folder goes first on PATH so the stub xdg-open is found first; the ":"
        // separator assumes a Unix PATH.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        var (window, viewModel) = Open(DjPlatform.SeratoDjPro);
        try
        {
            Assert.False(viewModel.IsUpdateAvailable);
            using (UpdateServiceTests.ServeManifest("""{ "latest_version": "1.2.0", "latest_build": 3, "download_url": "http://127.0.0.1/1.2.0.zip" }"""))
                await viewModel.CheckForUpdatesCommand.ExecuteAsync(null);
            // The version from the manifest is shown with a "v" in front.
            Assert.Equal("Version v1.2.0 (Build 3) is available.", viewModel.UpdateStatus);
            Assert.True(viewModel.IsUpdateAvailable);

            viewModel.DownloadUpdateCommand.Execute(null);
            // Waiting for the first line before the second call keeps the two links in a fixed
            // order in the log.
            await WaitForLinesAsync(log, 1);
            viewModel.ContactSupportCommand.Execute(null);
            Assert.Equal(["http://127.0.0.1/1.2.0.zip", new UpdateService().SupportUrl], await WaitForLinesAsync(log, 2));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // The manifest URL variable is cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("CYDARO_UPDATE_MANIFEST_URL", null);
            window.Close();
        }
    }

    private static async Task<string[]> WaitForLinesAsync(string file, int count)
    {
        // Polls up to 100 times at 50 ms, about five seconds, before reading whatever is there.
        for (int attempt = 0; attempt < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); attempt++)
            await Task.Delay(50);
        return File.ReadAllLines(file);
    }

    private static (MainWindow Window, MainWindowViewModel ViewModel) Open(DjPlatform? platform)
    {
        if (platform is { } chosen) new GlobalSettingsStore().SaveSelectedPlatform(chosen);
        MainWindow window = new();
        window.Show();
        // MainWindow sets its own DataContext to a new view model.
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private static async Task<string> PairAsync(string code)
    {
        using HttpClient anonymous = TestSetup.Client(53732);
        HttpResponseMessage response = await anonymous.PostJsonAsync("/api/pair", new { code });
        using JsonDocument pair = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The pair reply carries the bearer token the phone sends with later requests.
        return pair.RootElement.GetProperty("token").GetString()!;
    }
}
