/*
 * Tests the router's command logic against RecordingTransport, which records each send and answers
 * with a settable result. Each test builds a fresh router over a settings file with a unique name
 * under the test home, so expected deck states and volumes never leak between tests. The tests
 * cover the guarded play and pause, the action sequences behind Advance, PlayNext and Stop, state
 * kept after a failed send, and which volume levels are accepted.
 */
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows.Tests;

public sealed class CommandRouterTests
{
    private readonly RecordingTransport _transport = new();
    private readonly CommandRouter _router;

    public CommandRouterTests()
    {
        // A new GUID per test instance gives each router its own settings file.
        SettingsStore settings = new(DjPlatform.SeratoDjPro, Path.Combine(TestSetup.Home, "router", $"{Guid.NewGuid():N}.json"));
        _router = new CommandRouter(DjPlatform.SeratoDjPro, settings, _transport);
    }

    [Fact]
    public async Task PlayAndPauseAreGuardedByTheExpectedState()
    {
        // A fresh deck counts as stopped, so Pause is refused as already paused and nothing is
        // sent.
        CommandResult? pause = await _router.HandleAsync(RemoteCommand.Pause, DeckSide.Left);
        Assert.Equal("Deck was already marked as paused.", pause!.Message);
        Assert.Empty(_transport.Sent);

        Assert.Equal("playing", (await _router.HandleAsync(RemoteCommand.Play, DeckSide.Left))!.ExpectedState);
        Assert.Equal("Deck was already marked as playing.", (await _router.HandleAsync(RemoteCommand.Play, DeckSide.Left))!.Message);
        Assert.Equal("paused", (await _router.HandleAsync(RemoteCommand.Pause, DeckSide.Left))!.ExpectedState);
        // Play and Pause both send the same toggle, so only the router's expected state tells them
        // apart; the refused second Play sent nothing.
        Assert.Equal(["Left:TogglePlayPause:", "Left:TogglePlayPause:"], _transport.Sent);
    }

    [Fact]
    public async Task AdvanceAndPlayNextSendTheirSequences()
    {
        await _router.HandleAsync(RemoteCommand.Play, DeckSide.Left);
        // From playing, Advance first toggles to pause, then loads the next track, leaving the
        // deck "ready".
        CommandResult? advance = await _router.HandleAsync(RemoteCommand.Advance, DeckSide.Left);
        Assert.Equal("ready", advance!.ExpectedState);
        Assert.Equal(["Left:TogglePlayPause:", "Left:TogglePlayPause:", "Left:AdvanceAndLoad:"], _transport.Sent);

        _transport.Sent.Clear();
        // From a stopped deck, PlayNext needs no pause: load, then toggle to play.
        CommandResult? next = await _router.HandleAsync(RemoteCommand.PlayNext, DeckSide.Right);
        Assert.Equal("playing", next!.ExpectedState);
        Assert.Equal(["Right:AdvanceAndLoad:", "Right:TogglePlayPause:"], _transport.Sent);

        _transport.Sent.Clear();
        await _router.HandleAsync(RemoteCommand.PlayNext, DeckSide.Right);
        // On the now playing deck, PlayNext adds a toggle to pause before the load and play.
        Assert.Equal(["Right:TogglePlayPause:", "Right:AdvanceAndLoad:", "Right:TogglePlayPause:"], _transport.Sent);
        Assert.Equal("stopped", (await _router.HandleAsync(RemoteCommand.Stop, DeckSide.Right))!.ExpectedState);
    }

    [Fact]
    public async Task AFailedSendKeepsTheExpectedState()
    {
        await _router.HandleAsync(RemoteCommand.Play, DeckSide.Left);
        // A false answer also makes IsReady false.
        _transport.Answer = false;

        CommandResult? advance = await _router.HandleAsync(RemoteCommand.Advance, DeckSide.Left);
        Assert.False(advance!.Ok);
        Assert.Equal("The DJ software connection is not ready.", advance.Message);
        // The deck stays "playing" because the failed send changed nothing.
        Assert.Equal("playing", _router.ExpectedState(DeckSide.Left));

        CommandResult? volume = await _router.HandleVolumeAsync(50, DeckSide.Left);
        Assert.False(volume!.Ok);
        // The volume stays at the default 100 after the failed change.
        Assert.Equal(100, _router.ExpectedVolume(DeckSide.Left));
    }

    [Fact]
    public async Task OnlyTheFourVolumeStepsAreAccepted()
    {
        // 30 is not an accepted step, so the router returns null without sending anything.
        Assert.Null(await _router.HandleVolumeAsync(30, DeckSide.Right));
        Assert.Empty(_transport.Sent);

        CommandResult? volume = await _router.HandleVolumeAsync(25, DeckSide.Right);
        Assert.Equal(25, volume!.VolumePercent);
        Assert.Equal(25, _router.ExpectedVolume(DeckSide.Right));
        // The value is appended after the last colon.
        Assert.Equal(["Right:SetVolume:25"], _transport.Sent);
    }
}

/// <summary>
/// Records each send as "deck:action:value" and answers with Answer.
/// </summary>
internal sealed class RecordingTransport : ICommandTransport
{
    /// <summary>
    /// Each entry reads "deck:action:value", for example "Right:SetVolume:25".
    /// </summary>
    public List<string> Sent { get; } = [];
    public bool Answer { get; set; } = true;
    public string Status => "Recording";
    /// <summary>
    /// Readiness follows Answer, so setting Answer to false makes the transport both fail and
    /// report not ready.
    /// </summary>
    public bool IsReady => Answer;
    public IReadOnlyList<string> Choices => [];
    public string SelectedChoice => "";
    public void Refresh() { }
    public bool Select(string choice) => false;
    public string InstallOrSetup() => "";
    public void Dispose() { }

    public Task<bool> SendAsync(TransportAction action, DeckSide deck, int? value = null, CancellationToken cancellationToken = default)
    {
        // A null value formats as empty, which gives entries like "Left:TogglePlayPause:".
        Sent.Add($"{deck}:{action}:{value}");
        return Task.FromResult(Answer);
    }
}
