using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

/// <summary>
/// The connection to one DJ program: Serato DJ Pro through MIDI, or VirtualDJ through its bridge.
/// </summary>
public interface ICommandTransport : IDisposable
{
    string Status { get; }
    bool IsReady { get; }
    IReadOnlyList<string> Choices { get; }
    string SelectedChoice { get; }
    void Refresh();
    bool Select(string choice);
    Task<bool> SendAsync(TransportAction action, DeckSide deck, int? value = null, CancellationToken cancellationToken = default);
    string InstallOrSetup();
}
