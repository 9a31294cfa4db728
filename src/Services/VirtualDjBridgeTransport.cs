/*
 * Controls VirtualDJ through a plugin DLL copied into its auto-start folder and a file exchange
 * with that plugin. Each send writes a command file with a new request id, then polls a result
 * file for up to two seconds until an answer with the same id appears. InstallOrSetup copies the
 * bundled DLL when the installed one is missing or its contents differ. IsReady only checks that
 * the DLL exists, so a closed VirtualDJ shows up as a timeout.
 */
using System.Security.Cryptography;
using System.Text;
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

/// <summary>
/// Sends actions to the native bridge plugin, which VirtualDJ loads automatically.
/// </summary>
public sealed class VirtualDjBridgeTransport : ICommandTransport
{
    public string Status { get; private set; } = "Install the included VirtualDJ bridge, then restart VirtualDJ once.";
    public string BundledBridgePath => Path.Combine(AppContext.BaseDirectory, "VirtualDJ", "DORNEVAN Bunny DJ Connector Bridge.dll");
    public string InstalledBridgePath => Path.Combine(AppPaths.VirtualDjRoot, "Plugins64", "AutoStart", "DORNEVAN Bunny DJ Connector Bridge.dll");
    public bool IsReady => File.Exists(InstalledBridgePath);
    public IReadOnlyList<string> Choices => [];
    public string SelectedChoice => "VirtualDJ native bridge";

    public void Refresh() => Status = IsReady
        ? "VirtualDJ bridge installed. Keep VirtualDJ open during the event."
        : "Install the included VirtualDJ bridge, then restart VirtualDJ once.";
    /// <summary>
    /// This transport has no choices to select, so Select always returns false.
    /// </summary>
    public bool Select(string choice) => false;

    public string InstallOrSetup()
    {
        if (!File.Exists(BundledBridgePath))
        {
            Status = "The bundled VirtualDJ bridge is missing. Download a fresh copy of DJ Connector and try again.";
            return Status;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledBridgePath)!);
            // Comparing SHA-256 hashes means the DLL is copied again only when its bytes differ
            // from the bundled copy.
            if (!File.Exists(InstalledBridgePath)
                || !CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(File.ReadAllBytes(BundledBridgePath)),
                    SHA256.HashData(File.ReadAllBytes(InstalledBridgePath))))
            {
                File.Copy(BundledBridgePath, InstalledBridgePath, true);
                Status = "VirtualDJ bridge installed. Restart VirtualDJ once.";
            }
            else
            {
                Status = "VirtualDJ bridge is already current.";
            }
        }
        catch (Exception error)
        {
            Status = "Bridge installation failed: " + error.Message;
        }
        return Status;
    }

    public async Task<bool> SendAsync(TransportAction action, DeckSide deck, int? value = null, CancellationToken cancellationToken = default)
    {
        if (!IsReady)
            return false;
        Directory.CreateDirectory(AppPaths.ProductFolder);
        // A new 32-character uppercase hex id on each send lets the loop below ignore results left
        // from earlier commands.
        string requestId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        int deckNumber = deck == DeckSide.Left ? 1 : 2;
        string name = action switch
        {
            TransportAction.TogglePlayPause => "play-pause",
            TransportAction.AdvanceAndLoad => "advance",
            TransportAction.Stop => "stop",
            TransportAction.SetVolume => "volume",
            _ => "unknown"
        };
        // The file has five lines ending in newlines: a header, the id, deck 1 or 2, the action
        // name, and the value, with 0 when none is given. For example, right-deck volume 50 sends
        // "2", "volume" and "50".
        string content = $"CYDARO_DJ_CONNECTOR_COMMAND_V1\n{requestId}\n{deckNumber}\n{name}\n{value ?? 0}\n";
        string temporary = AppPaths.BridgeCommandPath + ".tmp";
        await File.WriteAllTextAsync(temporary, content, new UTF8Encoding(false), cancellationToken);
        // The command file is written in full under a .tmp name and only then moved into place.
        File.Move(temporary, AppPaths.BridgeCommandPath, true);

        // The loop checks every 60 ms until two seconds have passed, so it makes about 33 checks.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (File.Exists(AppPaths.BridgeResultPath))
            {
                try
                {
                    // An IOException, for example while the plugin is still writing the file, is
                    // swallowed and the read is tried again on the next pass.
                    string[] lines = await File.ReadAllLinesAsync(AppPaths.BridgeResultPath, cancellationToken);
                    // A valid answer has the header, the matching id, "ok" or another word, and a
                    // status message on its fourth line.
                    if (lines.Length >= 4 && lines[0] == "CYDARO_DJ_CONNECTOR_RESULT_V1" && lines[1] == requestId)
                    {
                        Status = lines[3];
                        return lines[2] == "ok";
                    }
                }
                catch (IOException) { }
            }
            await Task.Delay(60, cancellationToken);
        }
        // Reached when no matching answer came within two seconds.
        Status = "VirtualDJ did not answer. Restart it once after bridge installation.";
        return false;
    }

    public void Dispose() { }
}
