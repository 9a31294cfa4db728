/*
 * Drives Serato through a Windows MIDI output that NAudio opens. Refresh lists the output devices
 * and picks one, preferring the saved name, and Select opens it and saves its name in the settings
 * store. SendAsync maps volume to a control change and every other supported action to a short
 * note pulse. Status holds text for the user after each step. Select only finds names from the
 * last Refresh, which the constructor runs once.
 */
using System.Runtime.InteropServices;
using CydaRo.DJConnector.Windows.Models;
using NAudio.Midi;

namespace CydaRo.DJConnector.Windows.Services;

public sealed class SeratoMidiTransport : ICommandTransport
{
    /// <summary>
    /// NAudio numbers MIDI channels 1 to 16, so this is the last channel.
    /// </summary>
    private const int MidiChannel = 16;
    private readonly SettingsStore _settings;
    private readonly List<string> _choices = [];
    private MidiOut? _output;

    public string Status { get; private set; } = "Choose the Windows virtual MIDI output for Serato.";
    public string SelectedChoice { get; private set; } = "";

    public SeratoMidiTransport(SettingsStore settings)
    {
        _settings = settings;
        // The saved name is loaded before Refresh so that Refresh can find it again.
        SelectedChoice = settings.Read(state => state.MidiOutputName);
        Refresh();
    }

    public bool IsReady => _output is not null;
    public IReadOnlyList<string> Choices => _choices;

    public void Refresh()
    {
        // Any open output is closed first, so IsReady stays false until a device is selected
        // again.
        DisposeOutput();
        _choices.Clear();
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Status = "MIDI output selection is available in the Windows build.";
            return;
        }

        // Each list position equals the NAudio device index, which Select passes to MidiOut.
        for (int index = 0; index < MidiOut.NumberOfDevices; index++)
            _choices.Add(MidiOut.DeviceInfo(index).ProductName);

        // Lookup order: the saved name first, then any name containing "DORNEVAN Bunny", then any
        // name containing "loop". Names are compared ignoring case, and the first hit wins.
        int matching = _choices.FindIndex(name => name.Equals(SelectedChoice, StringComparison.OrdinalIgnoreCase));
        if (matching < 0)
            matching = _choices.FindIndex(name => name.Contains("DORNEVAN Bunny", StringComparison.OrdinalIgnoreCase));
        if (matching < 0)
            matching = _choices.FindIndex(name => name.Contains("loop", StringComparison.OrdinalIgnoreCase));
        if (matching >= 0)
            Select(_choices[matching]);
        else
            Status = "Create a virtual MIDI port named DORNEVAN Bunny DJ Connector Serato, then click Refresh.";
    }

    public bool Select(string choice)
    {
        DisposeOutput();
        // The match ignores case, and SelectedChoice takes the device's own spelling. The old
        // output is already closed, so on failure nothing is left open.
        int index = _choices.FindIndex(name => name.Equals(choice, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;
        try
        {
            _output = new MidiOut(index);
            SelectedChoice = _choices[index];
            _settings.Update(state => state.MidiOutputName = SelectedChoice);
            Status = "Ready: " + SelectedChoice;
            return true;
        }
        catch (Exception error)
        {
            Status = "Could not open that MIDI output: " + error.Message;
            return false;
        }
    }

    public async Task<bool> SendAsync(TransportAction action, DeckSide deck, int? value = null, CancellationToken cancellationToken = default)
    {
        if (_output is null)
            return false;
        if (action == TransportAction.SetVolume)
        {
            int controller = deck == DeckSide.Left ? 20 : 21;
            // The percent is scaled to 0 to 127. For example, 50 gives 63.5, which Math.Round
            // rounds to even, 64. Null counts as 100 and gives 127, and 150 gives 190.5, which is
            // clamped to 127.
            int controlValue = Math.Clamp((int)Math.Round((value ?? 100) / 100d * 127d), 0, 127);
            _output.Send(MidiMessage.ChangeControl(controller, controlValue, MidiChannel).RawData);
            return true;
        }

        // Each deck has its own note for each action. Actions not listed here make SendAsync
        // return false without sending.
        int note = (deck, action) switch
        {
            (DeckSide.Left, TransportAction.TogglePlayPause) => 80,
            (DeckSide.Left, TransportAction.AdvanceAndLoad) => 82,
            (DeckSide.Left, TransportAction.Stop) => 83,
            (DeckSide.Right, TransportAction.TogglePlayPause) => 84,
            (DeckSide.Right, TransportAction.AdvanceAndLoad) => 86,
            (DeckSide.Right, TransportAction.Stop) => 87,
            _ => -1
        };
        if (note < 0)
            return false;
        _output.Send(MidiMessage.StartNote(note, 127, MidiChannel).RawData);
        // The note stays on for 70 ms before the note-off, so each send produces one press and
        // release.
        await Task.Delay(70, cancellationToken);
        _output.Send(MidiMessage.StopNote(note, 0, MidiChannel).RawData);
        return true;
    }

    public string InstallOrSetup() => "Create a Windows virtual MIDI output named DORNEVAN Bunny DJ Connector Serato, select it here, then map the eight connector controls in Serato and save the preset.";
    public void Dispose() => DisposeOutput();

    /// <summary>
    /// The output field is cleared after disposal, so calling this twice is harmless.
    /// </summary>
    private void DisposeOutput()
    {
        _output?.Dispose();
        _output = null;
    }
}
