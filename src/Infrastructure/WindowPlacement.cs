using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// Where the main window was and how big, and whether it was maximised, kept in
/// <see cref="AppPaths.WindowPlacementFile"/> from one run to the next. A place that is on no screen
/// now, say of a monitor since unplugged, is not restored; the size still is.
/// </summary>
public static class WindowPlacement
{
    /// <summary>The window's normal bounds, in device-independent units, and its state.</summary>
    private sealed record Placement(double Left, double Top, double Width, double Height, bool Maximized);

    /// <summary>MonitorFromRect's <c>MONITOR_DEFAULTTONULL</c>: no monitor when the rectangle is on none.</summary>
    private const uint MonitorDefaultToNull = 0;

    private struct Rect32 { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(in Rect32 rect, uint flags);

    /// <summary>Puts the window where it was last saved; called once its handle is made and before it
    /// is shown. A missing or damaged file leaves the window where it would open anyway.</summary>
    public static void Restore(Window window)
    {
        Placement? p;
        try { p = JsonSerializer.Deserialize<Placement>(File.ReadAllText(AppPaths.WindowPlacementFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return; }
        if (p is null || p.Width < 100 || p.Height < 100) return;
        window.Width = p.Width;
        window.Height = p.Height;
        if (OnAScreen(window, p))
        {
            window.Left = p.Left;
            window.Top = p.Top;
        }
        if (p.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>Writes where the window is: its normal bounds even when it is maximised or minimised.</summary>
    public static void Save(Window window)
    {
        Rect r = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
        if (r.IsEmpty) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.WindowPlacementFile)!);
            File.WriteAllText(AppPaths.WindowPlacementFile, JsonSerializer.Serialize(
                new Placement(r.Left, r.Top, r.Width, r.Height, window.WindowState == WindowState.Maximized)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("The window's placement could not be saved: {Reason}", e.Message);
        }
    }

    /// <summary>Whether the top of the window, where its title bar is, falls on a monitor.</summary>
    private static bool OnAScreen(Window window, Placement p)
    {
        var toDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
        var titleBar = new Rect32
        {
            Left = (int)(p.Left * toDevice.M11), Top = (int)(p.Top * toDevice.M22),
            Right = (int)((p.Left + p.Width) * toDevice.M11), Bottom = (int)((p.Top + 30) * toDevice.M22),
        };
        return MonitorFromRect(titleBar, MonitorDefaultToNull) != nint.Zero;
    }
}
