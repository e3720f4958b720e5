using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace MediaAnalyzer.Dialogs
{
    /// <summary>
    /// Asks where, and in what formats, to write the full report for every image in the current list.
    /// The folder and formats start as what was last picked.
    /// </summary>
    public partial class ReportAllDialog : Window
    {
        // What was asked for last, so that the next batch starts from it.

        private static string lastFolder = "";
        private static bool html = true;
        private static bool json;
        private static bool csv;

        private bool write;

        private ReportAllDialog(int images, string folder)
        {
            InitializeComponent();

            HeadingText.Text = $"A report for each of the {images:N0} image{(images == 1 ? "" : "s")} in the list";
            FolderBox.Text = lastFolder.Length > 0 ? lastFolder : folder;
            HtmlBox.IsChecked = html;
            JsonBox.IsChecked = json;
            CsvBox.IsChecked = csv;

            OnChanged(this, new RoutedEventArgs());
        }

        // null when cancelled; otherwise the folder, and which of html, json, csv was ticked.

        public static (string Folder, bool Html, bool Json, bool Csv)? Ask(Window owner, int images, string folder)
        {
            var dialog = new ReportAllDialog(images, folder) { Owner = owner };
            dialog.ShowDialog();

            if (!dialog.write)
                return null;

            lastFolder = dialog.FolderBox.Text;
            html = dialog.HtmlBox.IsChecked == true;
            json = dialog.JsonBox.IsChecked == true;
            csv = dialog.CsvBox.IsChecked == true;

            return (lastFolder, html, json, csv);
        }

        // A report to write, and somewhere to write it.

        private void OnChanged(object sender, RoutedEventArgs e)
        {
            WriteButton.IsEnabled = FolderBox.Text.Length > 0 && Directory.Exists(FolderBox.Text) &&
                                    (HtmlBox.IsChecked == true || JsonBox.IsChecked == true || CsvBox.IsChecked == true);
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Write the reports to",
                InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : null,
            };

            if (dialog.ShowDialog(this) != true)
                return;

            FolderBox.Text = dialog.FolderName;
            OnChanged(sender, e);
        }

        private void OnWrite(object sender, RoutedEventArgs e)
        {
            write = true;
            Close();
        }
    }
}
