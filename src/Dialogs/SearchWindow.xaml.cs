using MediaAnalyzer.Views;
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MediaAnalyzer.Dialogs
{
    /// <summary>
    /// A search that owns its window, so that several open up over several roots and run at once, and
    /// each can be stopped without the others. It owns its cancellation, and its row, and nothing else;
    /// opening a hit is the owner's doing, and is done through show.
    /// </summary>
    public partial class SearchWindow : Window
    {
        // A search over everything beneath the place the window is searching, for a pattern of names
        // and of bytes.

        public delegate int Run(NamePattern names, byte[]? needle, Action<SearchHit> found, Action<string> at,
                                CancellationToken cancel);

        private readonly ObservableCollection<SearchHit> hits = new ObservableCollection<SearchHit>();
        private readonly Run run;
        private readonly Action<SearchHit> show;

        private CancellationTokenSource work;

        private SearchWindow(string place, Run run, Action<SearchHit> show)
        {
            InitializeComponent();

            this.run = run;
            this.show = show;

            HeadingText.Text = place;
            HeadingText.ToolTip = place;
            Results.ItemsSource = hits;

            // Focus in the name, where a search is likeliest to begin.
            Loaded += (_, _) => NameBox.Focus();
        }

        public static void Open(Window owner, string place, Run run, Action<SearchHit> show)
        {
            var window = new SearchWindow(place, run, show);

            if (owner != null && owner.IsLoaded)
                window.Owner = owner;

            window.Show();
        }

        private async void OnSearch(object sender, RoutedEventArgs e)
        {
            if (work != null)
            {
                work.Cancel();
                return;
            }

            var cts = new CancellationTokenSource();
            work = cts;

            SearchButton.Content = "_Stop";
            HeadingText.ToolTip = null;
            hits.Clear();
            StatusText.Text = "Searching";

            var root = HeadingText.Text;
            var names = new NamePattern(NameBox.Text);
            var needle = FileSearch.Needle(ContainingBox.Text);

            Func<int, string> done;

            try
            {
                int looked = await Task.Run(() => run(names, needle,
                    hit => Dispatcher.BeginInvoke(new Action(() => hits.Add(hit))),
                    path => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (work == cts)
                            StatusText.Text = "Searching " + path;
                    })),
                    cts.Token));

                done = n => $"{n:N0} found among {looked:N0}";
            }
            catch (Exception ex)
            {
                done = n => $"{n:N0} found; stopped: {ex.Message}";
            }

            if (cts.IsCancellationRequested)
                done = n => $"{n:N0} found before Stop";

            // Hits still queued on the dispatcher are counted too.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

            if (work == cts)
                work = null;

            StatusText.Text = done(hits.Count);
            SearchButton.Content = "Search";
            HeadingText.ToolTip = root;
        }

        // Double-clicking a hit hands it to the owner to open.

        private void OnResultDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Results.SelectedItem is SearchHit hit)
                show(hit);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            work?.Cancel();
        }
    }
}
