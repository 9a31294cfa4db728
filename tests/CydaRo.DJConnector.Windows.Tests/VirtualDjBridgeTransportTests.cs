/*
 * Tests the VirtualDJ bridge transport: installing the bundled bridge and the file-based command
 * and result exchange. BridgeResponder plays the bridge in these tests. It is started before
 * SendAsync so that it is already polling for the command file when the transport writes it.
 */
using CydaRo.DJConnector.Windows.Models;
using CydaRo.DJConnector.Windows.Services;

namespace CydaRo.DJConnector.Windows.Tests;

/// <summary>
/// This collection shares the same AppPaths bridge files with the update tests, so they never run
/// in parallel.
/// </summary>
[Collection("Connector")]
public sealed class VirtualDjBridgeTransportTests
{
    private readonly VirtualDjBridgeTransport _transport = new();

    [Fact]
    public void InstallCopiesTheBundledBridgeOnce()
    {
        // Deleting the installed copy first makes the test start from the not-ready state whatever
        // ran before.
        File.Delete(_transport.InstalledBridgePath);
        Assert.False(_transport.IsReady);
        Assert.Equal("VirtualDJ bridge installed. Restart VirtualDJ once.", _transport.InstallOrSetup());
        Assert.True(_transport.IsReady);
        Assert.Equal("VirtualDJ bridge is already current.", _transport.InstallOrSetup());

        string aside = _transport.BundledBridgePath + ".aside";
        // Moving the bundled file aside simulates its absence. The finally block restores it so
        // later installs still work.
        File.Move(_transport.BundledBridgePath, aside);
        try { Assert.StartsWith("The bundled VirtualDJ bridge is missing.", _transport.InstallOrSetup()); }
        finally { File.Move(aside, _transport.BundledBridgePath); }
    }

    [Fact]
    public async Task SendWritesTheCommandAndReadsOnlyItsOwnResult()
    {
        _transport.InstallOrSetup();
        // With staleFirst, a result carrying the wrong request id is written first, and the
        // transport has to skip it and wait for its own.
        Task<string[]> answer = BridgeResponder.AnswerNextAsync("unknown-action", "Deck 2 has no such action.", staleFirst: true);

        // Right maps to deck 2 and SetVolume to "volume" with value 75. The outcome
        // "unknown-action" makes SendAsync return false and copies the bridge's status.
        Assert.False(await _transport.SendAsync(TransportAction.SetVolume, DeckSide.Right, 75));
        string[] command = await answer;
        Assert.Equal("CYDARO_DJ_CONNECTOR_COMMAND_V1", command[0]);
        Assert.Matches("^[0-9A-F]{32}$", command[1]);
        Assert.Equal(["2", "volume", "75", ""], command[2..]);
        Assert.Equal("Deck 2 has no such action.", _transport.Status);

        answer = BridgeResponder.AnswerNextAsync("ok", "Deck 1 playing.");
        Assert.True(await _transport.SendAsync(TransportAction.TogglePlayPause, DeckSide.Left));
        // TogglePlayPause sent without a value is written as "0".
        Assert.Equal(["1", "play-pause", "0"], (await answer)[2..5]);
        Assert.Equal("Deck 1 playing.", _transport.Status);
    }

    [Fact]
    public async Task SendGivesUpWhenVirtualDjDoesNotAnswer()
    {
        _transport.InstallOrSetup();
        Assert.False(await _transport.SendAsync(TransportAction.Stop, DeckSide.Left));
        Assert.Equal("VirtualDJ did not answer. Restart it once after bridge installation.", _transport.Status);
        // This removes the command file that was never answered, so a later responder does not
        // consume it.
        File.Delete(AppPaths.BridgeCommandPath);
    }
}

/// <summary>
/// Plays the bridge's side of the file exchange for one command: waits for the command file,
/// removes it and writes a result with the command's request id (after a stale result with
/// another id, when asked). Returns the command's lines.
/// </summary>
internal static class BridgeResponder
{
    public static Task<string[]> AnswerNextAsync(string outcome, string status, bool staleFirst = false) => Task.Run(async () =>
    {
        while (!File.Exists(AppPaths.BridgeCommandPath)) await Task.Delay(10);
        await Task.Delay(20);
        string[] lines = (await File.ReadAllTextAsync(AppPaths.BridgeCommandPath)).Split('\n');
        File.Delete(AppPaths.BridgeCommandPath);
        if (staleFirst)
        {
            Write("0000", "ok", "A stale result.");
            // The stale result stays in place for 300 ms before the matching result replaces it.
            await Task.Delay(300);
        }
        // lines[1] is the request id read from the command file.
        Write(lines[1], outcome, status);
        return lines;
    });

    private static void Write(string requestId, string outcome, string status)
    {
        // The result is written to a temporary file and then moved over the real path, so a reader
        // sees either the old file or the complete new one.
        File.WriteAllText(AppPaths.BridgeResultPath + ".tmp", $"CYDARO_DJ_CONNECTOR_RESULT_V1\n{requestId}\n{outcome}\n{status}\n");
        File.Move(AppPaths.BridgeResultPath + ".tmp", AppPaths.BridgeResultPath, true);
    }
}
