using System.Windows;

namespace MediaAnalyzer.Dialogs;

// Asks for a wildcard pattern and whether the files it matches are to be selected or deselected.
// The last pattern used is offered again the next time.
public partial class SelectDialog : Window
{
    private static string last = "*";

    private bool? select;

    private SelectDialog(string place)
    {
        InitializeComponent();
        HeadingText.Text = place;
        PatternBox.Text = last;
        Loaded += (_, _) => { PatternBox.Focus(); PatternBox.SelectAll(); };
    }

    // The pattern, with true to select or false to deselect; null when the dialog was closed without
    // choosing either.
    public static (string pattern, bool select)? Ask(Window owner, string place)
    {
        var dialog = new SelectDialog(place);
        if (owner is { IsLoaded: true })
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.ShowDialog();
        if (dialog.select is not { } decision)
            return null;

        last = dialog.PatternBox.Text;
        return (last, decision);
    }

    private void OnSelect(object sender, RoutedEventArgs e) { select = true; Close(); }
    private void OnDeselect(object sender, RoutedEventArgs e) { select = false; Close(); }
}
