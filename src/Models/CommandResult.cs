/*
 * Immutable result of a command: success flag, message, expected state, with optional id, deck and
 * volume.
 */
namespace CydaRo.DJConnector.Windows.Models;

public sealed record CommandResult(
    bool Ok,
    string Message,
    string ExpectedState,
    string CommandId = "",
    string Deck = "",
    int? VolumePercent = null);
