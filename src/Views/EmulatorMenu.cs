using System.Windows;
using System.Windows.Controls;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Emulators;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Views;

/// <summary>The "Send to" menu: an item for each machine the emulator can start with what was chosen,
/// the likeliest one in bold; the menu is shown only when it has something to offer.</summary>
public static class EmulatorMenu
{
    /// <summary>Empties the menu and hides it.</summary>
    public static void Hide(MenuItem menu)
    {
        menu.Items.Clear();
        menu.Visibility = Visibility.Collapsed;
    }

    /// <summary>Offers the tape's machines in VICE, started at the program the ROM loads at or before
    /// the chosen file; nothing for a file no ROM-loaded program comes before, or for BASICODE.</summary>
    public static void ForTape(Window? owner, MenuItem menu, TapeAnalysis tape, TapeFile file, Action<string>? status)
    {
        if (SendToEmulator.TapeStart(tape.Files, file) is not { } start) return;
        var guess = SendToEmulator.GuessTape(start.Start, start.End, start.Machine);
        foreach (var m in SendToEmulator.TapeMachines(start.Machine))
        {
            MenuItem item = new() { Header = "VICE · " + SendToEmulator.Name(m) };
            if (m == guess.Machine) { item.FontWeight = FontWeights.Bold; item.ToolTip = guess.Why; }
            item.Click += (_, _) => SendTape(owner, tape, start, m, status);
            menu.Items.Add(item);
        }
        menu.Visibility = Visibility.Visible;
    }

    /// <summary>Writes the tape as a TAP of its own and has VICE load it from the start file.</summary>
    static void SendTape(Window? owner, TapeAnalysis tape, TapeFile start, EmulatorMachine m, Action<string>? status)
    {
        if (SendToEmulator.FindVice(App.Settings.ViceFolder, m) is not { } program)
        {
            MessageDialog.Show(owner, "Send to", "VICE was not found",
                $"{SendToEmulator.ViceProgram(m)} is not in the VICE folder chosen in Settings, nor in its bin folder.");
            return;
        }
        try
        {
            var copy = SendToEmulator.TapeFor(tape);
            var tap = SendToEmulator.WriteCopy(Path.GetFileNameWithoutExtension(tape.Tape.Name) + ".tap", copy.File);
            SendToEmulator.Start(program, SendToEmulator.ViceTape(m, start.Start, start.End, tape.Tape.Video, tap,
                SendToEmulator.TapeOffset(tape, copy, start)));
            status?.Invoke($"Started {Path.GetFileName(program)} with {tape.Tape.Name}");
            if (!copy.Verified)
                MessageDialog.Show(owner, "Send to", "The TAP written for VICE is NOT the same when read back",
                    string.Join("\n", copy.Lines));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageDialog.Show(owner, "Send to", "VICE could not be started", ex.Message);
        }
    }
}
