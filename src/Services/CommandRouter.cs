/*
 * Turns remote deck commands into transport sends and keeps an in-memory guess of each deck's
 * playing flag, state label and volume, because a send reports only success or failure. Pairing
 * code, paired tokens and the wedding script live in SettingsStore and are read or changed through
 * its Read and Update callbacks. The deck dictionaries are guarded by _lock. Deck state is read
 * before the sends and written after them, and only when they succeed. Every change is reported
 * through StateChanged as a message plus a state label.
 */
using CydaRo.DJConnector.Windows.Models;

namespace CydaRo.DJConnector.Windows.Services;

public sealed class CommandRouter
{
    private readonly SettingsStore _settings;
    private readonly ICommandTransport _transport;
    private readonly DjPlatform _platform;
    private readonly object _lock = new();
    /// <summary>
    /// _playing decides whether Play, Pause, Advance and PlayNext send a toggle, while _states is
    /// the label reported back ("stopped", "playing", "paused", "ready"); both start stopped.
    /// </summary>
    private readonly Dictionary<DeckSide, bool> _playing = new()
    {
        [DeckSide.Left] = false,
        [DeckSide.Right] = false,
    };
    private readonly Dictionary<DeckSide, string> _states = new()
    {
        [DeckSide.Left] = "stopped",
        [DeckSide.Right] = "stopped",
    };
    private readonly Dictionary<DeckSide, int> _volumes = new()
    {
        [DeckSide.Left] = 100,
        [DeckSide.Right] = 100,
    };

    public CommandRouter(DjPlatform platform, SettingsStore settings, ICommandTransport transport)
    {
        _platform = platform;
        _settings = settings;
        _transport = transport;
    }
    public event Action<string, string>? StateChanged;

    public string PairingCode => _settings.Read(state => state.PairingCode);
    /// <summary>
    /// Distinct keeps a duplicated stored token from being counted twice.
    /// </summary>
    public int PairedDeviceCount => _settings.Read(state => state.PairedTokens.Distinct().Count());
    public string TransportStatus => _transport.Status;
    public bool TransportReady => _transport.IsReady;

    public string ExpectedState(DeckSide deck)
    {
        lock (_lock) return _states[deck];
    }

    public int ExpectedVolume(DeckSide deck)
    {
        lock (_lock) return _volumes[deck];
    }

    public ScriptSnapshot WeddingScriptSnapshot() => _settings.Read(state => new ScriptSnapshot(state.WeddingScript, state.ScriptRevision));

    public long UpdateWeddingScript(string text)
    {
        long revision = 0;
        _settings.Update(state =>
        {
            state.WeddingScript = text.Trim();
            // The revision always rises, even if the clock goes backwards: a stored 1000 with a
            // clock of 900 gives 1001, while a clock ahead of the stored value is used as is.
            revision = Math.Max(state.ScriptRevision + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            state.ScriptRevision = revision;
        });
        Notify($"{ProductInfo.PlatformName(_platform)} wedding script updated for paired devices.", "script");
        return revision;
    }

    public string? Pair(string code)
    {
        // Trimmed input is compared ordinally, and a mismatch returns null without storing
        // anything. Each match stores a fresh 32-hex-character token, so a device that pairs twice
        // holds two tokens.
        if (!string.Equals(code.Trim(), PairingCode, StringComparison.Ordinal)) return null;
        var token = Guid.NewGuid().ToString("N");
        // The stored token list is kept deduplicated and sorted.
        _settings.Update(state => state.PairedTokens = state.PairedTokens.Append(token).Distinct().Order().ToList());
        return token;
    }

    /// <summary>
    /// Empty or whitespace tokens are rejected before settings are read, and matching is
    /// case-sensitive.
    /// </summary>
    public bool IsAuthorized(string? token) => !string.IsNullOrWhiteSpace(token) &&
        _settings.Read(state => state.PairedTokens.Contains(token, StringComparer.Ordinal));

    public string ResetPairing()
    {
        var code = SettingsStore.MakePairingCode();
        _settings.Update(state =>
        {
            state.PairingCode = code;
            // Emptying the token list revokes every paired device at once.
            state.PairedTokens = [];
        });
        Notify($"{ProductInfo.PlatformName(_platform)} pairing reset. Previous devices must pair again.", "pairing");
        return code;
    }

    /// <summary>
    /// Sends nothing to the transport and only overwrites the guessed flag and label for the deck.
    /// </summary>
    public void SetExpectedPlaying(bool playing, DeckSide deck)
    {
        string state;
        lock (_lock)
        {
            _playing[deck] = playing;
            state = _states[deck] = playing ? "playing" : "paused";
        }
        Notify($"{deck} deck state marked {(playing ? "playing" : "paused")}.", state);
    }

    public async Task<CommandResult?> HandleVolumeAsync(
        int percent,
        DeckSide deck,
        CancellationToken cancellationToken = default)
    {
        // Only the four fixed steps are accepted. Any other value returns null instead of a failed
        // result.
        if (percent is not (25 or 50 or 75 or 100)) return null;
        // The stored volume changes only after a successful send. A failure returns the deck's
        // current label.
        if (!await _transport.SendAsync(TransportAction.SetVolume, deck, percent, cancellationToken))
            return Failed(deck, "The DJ software connection is not ready.");

        string state;
        lock (_lock)
        {
            _volumes[deck] = percent;
            state = _states[deck];
        }
        var message = $"Set the {deck.ToString().ToLowerInvariant()} deck volume to {percent} percent.";
        Notify(message, state);
        return new CommandResult(true, message, state, Guid.NewGuid().ToString(), deck.ToString().ToLowerInvariant(), percent);
    }

    public async Task<CommandResult?> HandleAsync(
        RemoteCommand command,
        DeckSide deck,
        CancellationToken cancellationToken = default)
    {
        bool wasPlaying;
        // Taken before any await, because a lock cannot span one; ExpectedState then takes the
        // lock again on its own.
        lock (_lock) wasPlaying = _playing[deck];
        var ok = true;
        var playing = wasPlaying;
        var nextState = ExpectedState(deck);
        string message;

        switch (command)
        {
            // The transport only has a toggle, so Play sends nothing when the deck is already
            // believed playing, since a toggle there would pause it.
            case RemoteCommand.Play:
                if (wasPlaying) message = "Deck was already marked as playing.";
                else
                {
                    ok = await _transport.SendAsync(TransportAction.TogglePlayPause, deck, cancellationToken: cancellationToken);
                    playing = ok;
                    nextState = ok ? "playing" : nextState;
                    message = ok ? $"Play sent to the {deck.ToString().ToLowerInvariant()} deck." : "The DJ software connection is not ready.";
                }
                break;
            case RemoteCommand.Pause:
                if (!wasPlaying) message = "Deck was already marked as paused.";
                else
                {
                    // This sends the same TogglePlayPause action as play does. The wasPlaying guard
                    // keeps it from reaching a deck believed paused.
                    ok = await _transport.SendAsync(TransportAction.TogglePlayPause, deck, cancellationToken: cancellationToken);
                    playing = ok ? false : wasPlaying;
                    nextState = ok ? "paused" : nextState;
                    message = ok ? $"Pause sent to the {deck.ToString().ToLowerInvariant()} deck." : "The DJ software connection is not ready.";
                }
                break;
            // A playing deck is toggled to pause first, then waits 320 ms on VirtualDj or 140 ms
            // otherwise before AdvanceAndLoad is sent.
            case RemoteCommand.Advance:
                if (wasPlaying)
                {
                    ok = await _transport.SendAsync(TransportAction.TogglePlayPause, deck, cancellationToken: cancellationToken);
                    if (ok) await Task.Delay(_platform == DjPlatform.VirtualDj ? 320 : 140, cancellationToken);
                }
                if (ok) ok = await _transport.SendAsync(TransportAction.AdvanceAndLoad, deck, cancellationToken: cancellationToken);
                playing = false;
                nextState = ok ? "ready" : nextState;
                message = ok ? $"Advanced the {deck.ToString().ToLowerInvariant()} deck to the next prepared song." : "The DJ software connection is not ready.";
                break;
            case RemoteCommand.PlayNext:
                if (wasPlaying)
                {
                    ok = await _transport.SendAsync(TransportAction.TogglePlayPause, deck, cancellationToken: cancellationToken);
                    if (ok) await Task.Delay(_platform == DjPlatform.VirtualDj ? 320 : 140, cancellationToken);
                }
                if (ok) ok = await _transport.SendAsync(TransportAction.AdvanceAndLoad, deck, cancellationToken: cancellationToken);
                // After loading, PlayNext waits 350 ms before toggling the new song on. Any failed
                // step skips all later sends.
                if (ok) await Task.Delay(350, cancellationToken);
                if (ok) ok = await _transport.SendAsync(TransportAction.TogglePlayPause, deck, cancellationToken: cancellationToken);
                playing = ok;
                nextState = ok ? "playing" : nextState;
                message = ok ? $"Advanced and started the next prepared song on the {deck.ToString().ToLowerInvariant()} deck." : "The DJ software connection is not ready.";
                break;
            case RemoteCommand.Stop:
                ok = await _transport.SendAsync(TransportAction.Stop, deck, cancellationToken: cancellationToken);
                playing = false;
                nextState = ok ? "stopped" : nextState;
                message = ok ? $"Stop/Cue sent to the {deck.ToString().ToLowerInvariant()} deck." : "The DJ software connection is not ready.";
                break;
            default:
                // ok is false here, so nothing is stored and the unchanged label is reported.
                ok = false;
                message = "Unknown command.";
                break;
        }

        // State is committed only on success. On failure nextState still holds the label read
        // before the command, and that is what gets reported and returned.
        if (ok)
            lock (_lock)
            {
                _playing[deck] = playing;
                _states[deck] = nextState;
            }
        Notify(message, nextState);
        return new CommandResult(ok, message, nextState, Guid.NewGuid().ToString(), deck.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Reports the deck's current label, unchanged by the failed attempt.
    /// </summary>
    private CommandResult Failed(DeckSide deck, string message) =>
        new(false, message, ExpectedState(deck), Guid.NewGuid().ToString(), deck.ToString().ToLowerInvariant());

    /// <summary>
    /// Handlers run synchronously on the calling thread, and an exception thrown by one reaches the
    /// command's caller.
    /// </summary>
    private void Notify(string message, string state) => StateChanged?.Invoke(message, state);
}
