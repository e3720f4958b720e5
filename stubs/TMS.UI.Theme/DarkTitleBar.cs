// A stand-in for the maker's theme assembly (TMS.UI.Theme), which can't be had: the one type the
// program uses from it.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TMS.UI.Theme;

/// <summary>
/// Whether a window's title bar is drawn dark, set through the Desktop Window Manager. A window
/// whose handle is not made yet gets it as soon as it is.
/// </summary>
public static class DarkTitleBar
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE, the window attribute that turns a title bar dark.</summary>
    const int UseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(DarkTitleBar), new PropertyMetadata(false, (d, _) => Set((Window)d)));

    /// <summary>Whether the window's title bar is dark.</summary>
    public static bool GetEnabled(Window window) => (bool)window.GetValue(EnabledProperty);

    /// <summary>Makes the window's title bar dark or light.</summary>
    public static void SetEnabled(Window window, bool enabled) => window.SetValue(EnabledProperty, enabled);

    /// <summary>Tells the window manager, now or once the window has its handle.</summary>
    static void Set(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero)
        {
            window.SourceInitialized -= OnSourceInitialized;
            window.SourceInitialized += OnSourceInitialized;
            return;
        }
        int value = GetEnabled(window) ? 1 : 0;
        // Windows before 10 20H1 do not know the attribute and say so; the title bar stays as it is.
        _ = DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int));
    }

    static void OnSourceInitialized(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        window.SourceInitialized -= OnSourceInitialized;
        Set(window);
    }
}
