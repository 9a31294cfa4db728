namespace CydaRo.DJConnector.Windows.Models;

/// <summary>
/// The low-level actions a transport sends to the DJ program.
/// </summary>
public enum TransportAction
{
    TogglePlayPause,
    AdvanceAndLoad,
    Stop,
    SetVolume
}
