/*
 * Bridges MainWindow to the connector for one DJ platform at a time. StartConnector builds
 * settings, a transport, a router and a remote server in that order, wires their events and fills
 * every bound property, and StopConnector unwires and releases them. A platform switch runs
 * StopConnector, saves the choice, then runs StartConnector. Router and server events are posted
 * to the UI thread and refresh pairing, script, decks and connection status. A two-second timer
 * also polls the pair count and connection status. Button commands call the router or transport
 * directly and then refresh the same properties.
 */
using System.Text.Json;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;
using QRCoder;

namespace CydaRo.DJConnector.Windows.ViewModels;

/// <summary>
/// Runs one connector at a time (settings, transport, router and remote server for the selected
/// platform) and exposes it to MainWindow's bindings.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly GlobalSettingsStore _globalSettings = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Started in the constructor and stopped in Shutdown; it reads _router on each tick, so it
    /// must not outlive the connector.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private DjPlatform _platform;
    /// <summary>
    /// The transport, router and server are replaced together on every platform switch and are set
    /// before the constructor returns.
    /// </summary>
    private ICommandTransport _transport = null!;
    private CommandRouter _router = null!;
    private RemoteServer _server = null!;
    /// <summary>
    /// Set only by CheckForUpdates; null or blank means there is nothing to download.
    /// </summary>
    private string? _downloadUrl;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _serviceStatus = "";
    [ObservableProperty] private string _pairingCode = "";
    [ObservableProperty] private int _pairedDeviceCount;
    [ObservableProperty] private Bitmap? _qrCodeImage;
    [ObservableProperty] private string _manualAddress = "";
    [ObservableProperty] private bool _isSeratoMode;
    [ObservableProperty] private bool _isVirtualDjMode;
    [ObservableProperty] private IReadOnlyList<string> _midiOutputs = [];
    [ObservableProperty] private string? _selectedMidiOutput;
    [ObservableProperty] private string _setupStatus = "";
    [ObservableProperty] private string _connectionStatus = "";
    [ObservableProperty] private string _connectionDetail = "";
    [ObservableProperty] private DeckSide _selectedDeck = DeckSide.Left;
    [ObservableProperty] private string _leftDeckState = "";
    [ObservableProperty] private string _rightDeckState = "";
    [ObservableProperty] private string _leftLevel = "";
    [ObservableProperty] private string _rightLevel = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _scriptText = "";
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private bool _isUpdateAvailable;

    public MainWindowViewModel()
    {
        // Runs before the timer exists, so the first tick always finds a connector.
        StartConnector(_globalSettings.ReadSelectedPlatform());
        // A phone that pairs raises no event, and VirtualDJ readiness follows a file on disk, so
        // both are read again every two seconds.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) =>
        {
            PairedDeviceCount = _router.PairedDeviceCount;
            RefreshConnection();
        });
        _timer.Start();
    }

    public string VersionText => $"Version {ProductInfo.Version} (Build {ProductInfo.Build})";

    /// <summary>
    /// Stops the remote server and releases the transport; MainWindow calls it when it closes.
    /// </summary>
    public void Shutdown()
    {
        _timer.Stop();
        StopConnector();
    }

    private void StartConnector(DjPlatform platform)
    {
        _platform = platform;
        SettingsStore settings = new(platform);
        // Only the Serato transport takes the per-platform settings.
        _transport = platform == DjPlatform.SeratoDjPro ? new SeratoMidiTransport(settings) : new VirtualDjBridgeTransport();
        // SeratoMidiTransport refreshes in its constructor; the bridge's status is read here.
        if (platform == DjPlatform.VirtualDj) _transport.Refresh();
        _router = new CommandRouter(platform, settings, _transport);
        _server = new RemoteServer(platform, _router);
        // Handlers are attached before Start so status events raised while the server starts reach
        // ServiceStatus.
        _router.StateChanged += OnRouterStateChanged;
        _server.StatusChanged += OnServerStatusChanged;
        _server.Start();

        Title = $"{ProductInfo.ProductName} — {ProductInfo.PlatformName(platform)}";
        IsSeratoMode = platform == DjPlatform.SeratoDjPro;
        IsVirtualDjMode = platform == DjPlatform.VirtualDj;
        // The text box is filled from the router's stored script, so a switch shows that
        // platform's script.
        ScriptText = _router.WeddingScriptSnapshot().Text;
        RefreshPairing();
        RefreshTransport();
        RefreshDecks();
    }

    private void StopConnector()
    {
        // Detaching first keeps late events from the old router or server off the view model after
        // a switch.
        _router.StateChanged -= OnRouterStateChanged;
        _server.StatusChanged -= OnServerStatusChanged;
        _server.Stop();
        _transport.Dispose();
    }

    /// <summary>
    /// The server raises this outside the UI thread, so the bound property is set through the
    /// dispatcher.
    /// </summary>
    private void OnServerStatusChanged(string message) => Dispatcher.UIThread.Post(() => ServiceStatus = message);

    private void OnRouterStateChanged(string message, string state) => Dispatcher.UIThread.Post(() =>
    {
        StatusMessage = message;
        // Only a "script" change reloads the text box, and only a "pairing" change rebuilds the
        // code and QR image; decks and connection refresh on every event.
        if (state == "script") ScriptText = _router.WeddingScriptSnapshot().Text;
        if (state == "pairing") RefreshPairing();
        RefreshDecks();
        RefreshConnection();
    });

    private void RefreshPairing()
    {
        PairingCode = _router.PairingCode;
        PairedDeviceCount = _router.PairedDeviceCount;
        ManualAddress = _server.RemoteUrl;
        // The phone reads the platform, the server address and the code from one scan.
        string text = JsonSerializer.Serialize(new { platform = ProductInfo.PlatformName(_platform), url = ManualAddress, code = PairingCode });
        using MemoryStream png = new(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 10));
        QrCodeImage = new Bitmap(png);
    }

    private void RefreshTransport()
    {
        MidiOutputs = _transport.Choices.ToList();
        // A saved output that is no longer listed shows as no selection rather than a stale name.
        SelectedMidiOutput = MidiOutputs.Contains(_transport.SelectedChoice) ? _transport.SelectedChoice : null;
        SetupStatus = _transport.Status;
        RefreshConnection();
    }

    private void RefreshConnection()
    {
        // For example "VirtualDJ ready" or "Serato DJ Pro not ready", depending on the router's
        // view of the transport.
        ConnectionStatus = $"{ProductInfo.PlatformName(_platform)} {(_router.TransportReady ? "ready" : "not ready")}";
        ConnectionDetail = _router.TransportStatus;
    }

    private void RefreshDecks()
    {
        LeftDeckState = _router.ExpectedState(DeckSide.Left);
        RightDeckState = _router.ExpectedState(DeckSide.Right);
        // Shown as a whole percentage, such as "100%" before any change.
        LeftLevel = $"{_router.ExpectedVolume(DeckSide.Left)}%";
        RightLevel = $"{_router.ExpectedVolume(DeckSide.Right)}%";
    }

    partial void OnSelectedMidiOutputChanged(string? value)
    {
        // Setting SelectedMidiOutput in RefreshTransport calls this handler again; the equality
        // check stops that from re-selecting and looping, and null from a cleared list is ignored.
        if (value is null || value == _transport.SelectedChoice) return;
        _transport.Select(value);
        RefreshTransport();
    }

    [RelayCommand]
    private void SelectMode(string? mode)
    {
        // Only "virtualdj" in any case selects VirtualDJ; every other non-null value selects
        // Serato DJ Pro. Choosing the running platform, or passing null, does nothing.
        DjPlatform platform = string.Equals(mode, "virtualdj", StringComparison.OrdinalIgnoreCase) ? DjPlatform.VirtualDj : DjPlatform.SeratoDjPro;
        if (mode is null || platform == _platform) return;
        // The old server is stopped before the new one starts; only then is the new platform saved
        // and started.
        StopConnector();
        _globalSettings.SaveSelectedPlatform(platform);
        StartConnector(platform);
    }

    [RelayCommand]
    private void ResetPairing()
    {
        _router.ResetPairing();
        // The router issues the new code, and the QR image is rebuilt around it.
        RefreshPairing();
    }

    [RelayCommand]
    private void RefreshMidiOutputs()
    {
        _transport.Refresh();
        RefreshTransport();
    }

    [RelayCommand]
    private void RunSetup()
    {
        // The transport's message replaces the setup status; a later RefreshTransport overwrites
        // it with the transport's Status.
        SetupStatus = _transport.InstallOrSetup();
        RefreshConnection();
    }

    [RelayCommand]
    private void SelectDeck(string? deck)
    {
        // Accepts "left" or "right" in any case; other text leaves the selection unchanged.
        if (Enum.TryParse(deck, true, out DeckSide side)) SelectedDeck = side;
    }

    [RelayCommand]
    private async Task SendDeck(string? command)
    {
        // The text must name a RemoteCommand, in any case, such as "Play" or "playnext"; anything
        // else is ignored.
        if (!Enum.TryParse(command, true, out RemoteCommand remoteCommand)) return;
        ShowResult(await _router.HandleAsync(remoteCommand, SelectedDeck));
    }

    [RelayCommand]
    private async Task SetTalkOverLevel(string? level)
    {
        // Non-numeric text is ignored. A number that is not an accepted step makes the router
        // return null, which ShowResult tolerates.
        if (int.TryParse(level, out int percent)) ShowResult(await _router.HandleVolumeAsync(percent, SelectedDeck));
    }

    private void ShowResult(CommandResult? result)
    {
        // A failed volume change raises no router event, so the result's message is shown here.
        if (result is not null) StatusMessage = result.Message;
        // Decks and connection are refreshed even when result is null.
        RefreshDecks();
        RefreshConnection();
    }

    [RelayCommand]
    private void SaveScript() => _router.UpdateWeddingScript(ScriptText ?? "");

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        UpdateCheckResult result = await _updates.CheckAsync();
        UpdateStatus = result.Message;
        _downloadUrl = result.DownloadUrl;
        // The download button is offered only when the check returned a non-blank link.
        IsUpdateAvailable = !string.IsNullOrWhiteSpace(_downloadUrl);
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (!string.IsNullOrWhiteSpace(_downloadUrl)) UpdateService.Open(_downloadUrl);
    }

    [RelayCommand]
    private void ContactSupport() => UpdateService.Open(_updates.SupportUrl);
}
