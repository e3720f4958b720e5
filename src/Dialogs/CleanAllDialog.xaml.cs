using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace MediaAnalyzer.Dialogs;

public partial class CleanAllDialog : Window
{
    // The last choices made, kept for the next time the dialog is shown.
    private static string lastFolder = "";   // where you last chose to put the cleaned tapes
    private static bool anyway = false;      // clean a tape even if some of its files were not read whole?
    private static bool html = true;         // also write the cleaned tapes as HTML?
    private static bool csv = false;         // also write the cleaned tapes as CSV?

    private bool clean;

    private CleanAllDialog(int tapes, string folder)
    {
        InitializeComponent();
        HeadingText.Text = $"Clean the {tapes:N0} tape{(tapes == 1 ? "" : "s")} in the list";
        FolderBox.Text = lastFolder.Length > 0 ? lastFolder : folder;
        AnywayBox.IsChecked = anyway;
        HtmlBox.IsChecked = html;
        CsvBox.IsChecked = csv;
        OnChanged(this, new RoutedEventArgs());
    }

    public static (string Folder, bool Anyway, bool Html, bool Csv)? Ask(Window owner, int tapes, string folder)
    {
        var dialog = new CleanAllDialog(tapes, folder) { Owner = owner };
        dialog.ShowDialog();
        if (dialog.clean is false) return null;

        lastFolder = dialog.FolderBox.Text;
        anyway = dialog.AnywayBox.IsChecked == true;
        html = dialog.HtmlBox.IsChecked == true;
        csv = dialog.CsvBox.IsChecked == true;
        return (lastFolder, anyway, html, csv);
    }

    private void OnChanged(object sender, RoutedEventArgs e) =>
        CleanButton.IsEnabled = FolderBox.Text.Length > 0 && Directory.Exists(FolderBox.Text);

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Write the cleaned tapes to",
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : null,
        };
        if (dialog.ShowDialog(this) != true) return;

        FolderBox.Text = dialog.FolderName;
        OnChanged(sender, e);
    }

    private void OnClean(object sender, RoutedEventArgs e)
    {
        // The folder is whatever is in the box when this is pressed.
        clean = true;
        Close();
    }
}
