using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TMS.UI.Theme;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// Chooses between the two colour schemes, at startup and as the user picks a <see cref="ColorScheme"/>:
/// the theme, the app-colour resources the Views' styles are written against, and the title
/// bars of open windows.
/// </summary>
public static class ColorSchemes
{
    /// <summary>The light scheme's theme.</summary>
    static readonly Uri LightTheme = new("pack://application:,,,/TMS.UI.Theme;component/Theme.xaml");

    /// <summary>The dark scheme's theme.</summary>
    static readonly Uri DarkTheme = new("pack://application:,,,/TMS.UI.Theme;component/ThemeDark.xaml");

    /// <summary>
    /// The app's own colour dictionaries, light and dark, which a scheme switch exchanges.
    /// </summary>
    static readonly (string Light, string Dark)[] Pairs =
    [
        ("Views/AppColors.Light.xaml", "Views/AppColors.Dark.xaml"),
    ];

    /// <summary>SetWindowPos's <c>uFlags</c>: the size, position and Z order untouched, the frame redrawn.</summary>
    const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010, SwpFrameChanged = 0x0020;

    /// <summary>SetWindowPos from user32.</summary>
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>The scheme in use now.</summary>
    public static ColorScheme Current { get; private set; } = ColorScheme.Light;

    /// <summary>Fires after <see cref="Apply"/> has swapped the colours.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Makes every window follow the <see cref="Current"/> scheme once it has loaded, and sets its
    /// title bar again whenever its size changes.
    /// </summary>
    public static void FollowEveryWindow()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Follow((Window)sender)));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, e) =>
            {
                // The window's own size only, not a child's bubbling up through it.
                if (sender is Window window && ReferenceEquals(e.OriginalSource, window)) TitleBar(window);
            }));
    }

    /// <summary>
    /// Sets one window's title bar to the <see cref="Current"/> scheme's, and when the window is
    /// shown has its frame redrawn so the change appears at once.
    /// </summary>
    public static void TitleBar(Window window)
    {
        var dark = Current == ColorScheme.Dark;
        if (DarkTitleBar.GetEnabled(window) == dark) return; // unchanged: no window message to do
        DarkTitleBar.SetEnabled(window, dark);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != nint.Zero && window.IsVisible) SetWindowPos(handle, nint.Zero, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>Swaps the theme and the colour dictionaries to the chosen scheme's, both in Application.Current.Resources and in every open window's own dictionaries.</summary>
    public static void Apply(ColorScheme scheme)
    {
        if (Application.Current is not { } app) return;
        Current = scheme;
        var wanted = scheme == ColorScheme.Dark ? DarkTheme : LightTheme;
        var merged = app.Resources.MergedDictionaries;
        if (merged.Count > 0 && merged[0].Source != wanted) merged[0] = new ResourceDictionary { Source = wanted };
        Swap(app.Resources);
        foreach (Window window in app.Windows) Follow(window);
        Changed?.Invoke();
    }

    static void Follow(Window window)
    {
        TitleBar(window);
        Swap(window.Resources);
    }

    /// <summary>Walks a resources' merged dictionaries and swaps any that is one of the colour dictionaries.</summary>
    static void Swap(ResourceDictionary resources)
    {
        var merged = resources.MergedDictionaries;
        for (int i = 0; i < merged.Count; i++)
        {
            if (Wanted(merged[i].Source) is { } wanted) merged[i] = new ResourceDictionary { Source = wanted };
            else Swap(merged[i]); // one may merge others in turn
        }
    }

    /// <summary>Matches the dictionary's source path against the known pairs: the other scheme's dictionary to use instead, `null` in every other case.</summary>
    static Uri? Wanted(Uri? source)
    {
        if (source == null) return null;
        var path = source.OriginalString.Replace('\\', '/');
        foreach (var (light, dark) in Pairs)
        {
            bool isLight = path.EndsWith(Path.GetFileName(light), StringComparison.OrdinalIgnoreCase);
            bool isDark = path.EndsWith(Path.GetFileName(dark), StringComparison.OrdinalIgnoreCase);
            if (!isLight && !isDark) continue;
            bool wantDark = Current == ColorScheme.Dark;
            if (wantDark == isDark) return null; // already the right one
            return new Uri($"pack://application:,,,/{typeof(ColorSchemes).Assembly.GetName().Name};component/{(wantDark ? dark : light)}", UriKind.Absolute);
        }
        return null;
    }
}
