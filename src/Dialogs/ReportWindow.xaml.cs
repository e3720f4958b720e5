using System;
using System.Windows;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Dialogs
{
    /// <summary>
    /// A report on a disc or a tape in its own window.
    /// </summary>
    public partial class ReportWindow : Window
    {
        private ReportWindow(string name, Action<string> status)
        {
            InitializeComponent();
            HeadingText.Text = name + " · Report";
            Report.Status += status;
        }

        public static ReportWindow Open(Window owner, DiskAnalysis a, Action<string> status)
        {
            var window = new ReportWindow(a.Disk.Name, status);
            window.Report.Show(a);
            return Show(window, owner);
        }

        public static ReportWindow Open(Window owner, TapeAnalysis t, Action<string> status)
        {
            var window = new ReportWindow(t.Tape.Name, status);
            window.Report.Show(t);
            return Show(window, owner);
        }

        private static ReportWindow Show(ReportWindow w, Window owner)
        {
            // Owned only by a window that is already up.
            if (owner != null && owner.IsLoaded)
                w.Owner = owner;

            w.Show();
            return w;
        }
    }
}
