using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using MediaAnalyzer.Amiga.Hunks;
using MediaAnalyzer.Pictures;

namespace MediaAnalyzer.Dialogs;

/// <summary>
///     Two files, side by side, in whichever shape they have in common: their bytes, their text, what
///     they disassemble into, what they draw. One section at a time, whatever has been chosen staying
///     chosen, and both sides scrolling together while the follow-chip is on — which is nearly always
///     what one wants from two of the same file.
/// </summary>
public sealed partial class FileCompareWindow : Window
{
    /// <param name="explanation">What these two files are and how they relate, in plain words.</param>
    /// <param name="hereLocation">Whatever locates the left side — a disc filing its name, say.</param>
    /// <param name="shown">Whichever sides are being shown instead of those above — see <see cref="FileSides"/>.</param>
    FileCompareWindow(string name, string explanation,
                      string hereLocation, byte[] here, string thereLocation, byte[] there,
                      FileSides? shown) {
        InitializeComponent();

        Title = $"Compare · {name}";
        Views.C64Text.Show(HeadingText, shown?.Name ?? name);
        ExplanationText.Text = explanation;
        Views.C64Text.Show(HereCaption,  $"{shown?.HereLocation  ?? hereLocation} · {here .Length:N0} bytes");
        Views.C64Text.Show(ThereCaption, $"{shown?.ThereLocation ?? thereLocation} · {there.Length:N0} bytes");

        HereHex .Petscii = shown?.HerePetscii  ?? false;
        ThereHex.Petscii = shown?.TherePetscii ?? false;

        var mismatch = new HashSet<int>();
        var others   = new HashSet<int>();
        var shared   = Math.Min(here.Length, there.Length);
        for (int i = 0; i < shared; i++)
            if (here[i] != there[i]) { mismatch.Add(i); others.Add(i); }
        for (int i = shared; i < here .Length; i++) mismatch.Add(i);
        for (int i = shared; i < there.Length; i++) others  .Add(i);

        HereHex .Show(here,  0, mismatch);
        ThereHex.Show(there, 0, others);

        HereText .Text = FileViewerWindow.AsText(here);
        ThereText.Text = FileViewerWindow.AsText(there);

        // What has nothing to be compared in, stays unoffered on either side.
        bool hunks = HunkFile.IsLoadFile(here) && HunkFile.IsLoadFile(there);
        CodeNav.Visibility = hunks ? Visibility.Visible : Visibility.Collapsed;
        if (hunks) {
            HereCode .Text = FileViewerWindow.Disassembly(here);
            ThereCode.Text = FileViewerWindow.Disassembly(there);
        }

        var heres  = Picture(here);
        var theres = Picture(there);
        bool pictures = heres is not null && theres is not null;
        PictureNav.Visibility = pictures ? Visibility.Visible : Visibility.Collapsed;
        if (pictures) {
            HerePicture.Source  = heres;
            TherePicture.Source = theres;
        }

        HereHex .Scrolled += () => FollowHex(HereHex,  ThereHex);
        ThereHex.Scrolled += () => FollowHex(ThereHex, HereHex);
        Follow(Pane.Of(HereText),          Pane.Of(ThereText));
        Follow(Pane.Of(HereCode),          Pane.Of(ThereCode));
        Follow(Pane.Of(HerePictureScroll), Pane.Of(TherePictureScroll));

        (pictures                 ? PictureNav
         : hunks                  ? CodeNav
         : FileViewerWindow.LooksLikeText(here) && FileViewerWindow.LooksLikeText(there)
                                  ? TextNav
                                  : HexNav).IsChecked = true;
    }

    /// <summary>
    ///     Opens the comparison. <paramref name="hereLocation"/> and <paramref name="thereLocation"/>
    ///     label the two bytes sequences; <paramref name="name"/> is what the two are being compared
    ///     as.
    /// </summary>
    /// <param name="shown">
    ///     The name and locations to show in place of the ones given, and whether each side's hex view
    ///     shows its characters as PETSCII.
    /// </param>
    public static FileCompareWindow Open(Window? owner, string name, string explanation,
                                         string hereLocation,  byte[] here,
                                         string thereLocation, byte[] there,
                                         FileSides? shown = null) {
        var window = new FileCompareWindow(name, explanation, hereLocation, here, thereLocation, there, shown);
        if (owner is { IsLoaded: true }) window.Owner = owner;
        window.Show();
        return window;
    }

    /// <summary>
    ///     The name and the two locations with which a comparison's sides are to be shown in place of
    ///     the ones given, and for each side whether its hex view shows its characters as PETSCII.
    /// </summary>
    public sealed record FileSides(string Name,
                                   string HereLocation,  string ThereLocation,
                                   bool   HerePetscii,   bool   TherePetscii);

    void OnSection(object sender, RoutedEventArgs e) {
        if (sender is System.Windows.Controls.RadioButton { Tag: string tag } && Sections is not null)
            Sections.SelectedIndex = int.Parse(tag);
    }

    // ─── the sides ────────────────────────────────────────────────────────────

    /// <summary>The picture file, decoded into what the screen draws — or <c>null</c> if it is not one.</summary>
    static BitmapSource? Picture(byte[] data) {
        if (!PictureReader.IsPicture(data)) return null;
        try {
            var file = PictureReader.Read(data);
            if (file is null) return null;

            var frame = file.Frames[0];
            var image = BitmapSource.Create(file.Width, file.Height, 96, 96,
                                            PixelFormats.Bgra32, null, frame.Bgra(), file.Width * 4);
            image.Freeze();
            return image;
        } catch (FormatException) {
            return null;
        }
    }

    // ─── following one another ────────────────────────────────────────────────

    bool following;

    void FollowHex(Views.HexView from, Views.HexView to) {
        if (following || FollowChip.IsChecked != true) return;

        following   = true;
        to.TopRow   = from.TopRow;
        following   = false;
    }

    /// <summary>
    ///     Keeps two panes scrolled together: whichever of them scrolls, the other is brought to the
    ///     same offsets.
    /// </summary>
    void Follow(Pane a, Pane b) {
        a.Element.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
            new System.Windows.Controls.ScrollChangedEventHandler((_, e) => Moved(e, a, b)));
        b.Element.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent,
            new System.Windows.Controls.ScrollChangedEventHandler((_, e) => Moved(e, b, a)));
    }

    /// <remarks>
    ///     A pane that has just been moved to follow the other does not pass that movement back.
    /// </remarks>
    void Moved(System.Windows.Controls.ScrollChangedEventArgs e, Pane from, Pane to) {
        // Nothing has scrolled, so there is nothing to follow.
        if (e.VerticalChange == 0 && e.HorizontalChange == 0) return;

        if (from.Following) { from.Following = false; return; }

        if (FollowChip.IsChecked == true) to.Take(from);
    }

    /// <summary>
    ///     A scrollable something from which its two offsets are read and on which they are set — the
    ///     two are laid out differently, and scroll by different amounts, which is all that keeping
    ///     them together can mean here.
    /// </summary>
    sealed class Pane {
        readonly System.Func<double> top, left, maxTop, maxLeft;
        readonly System.Action<double, double> scrollTo;

        public Pane(System.Windows.UIElement element, System.Func<double> top, System.Func<double> left,
                    System.Func<double> maxTop, System.Func<double> maxLeft,
                    System.Action<double, double> scrollTo) {
            Element   = element;
            this.top    = top;    this.left    = left;
            this.maxTop = maxTop; this.maxLeft = maxLeft;
            this.scrollTo = scrollTo;
        }

        public System.Windows.UIElement Element { get; }

        /// <summary>Set when this pane has just been scrolled to follow the other, so that the movement is not sent back.</summary>
        public bool Following { get; set; }

        public static Pane Of(System.Windows.Controls.TextBox box)
            => new(box, () => box.VerticalOffset,
                        () => box.HorizontalOffset,
                        () => box.ExtentHeight - box.ViewportHeight,
                        () => box.ExtentWidth  - box.ViewportWidth,
                        (top, left) => { box.ScrollToVerticalOffset(top); box.ScrollToHorizontalOffset(left); });

        public static Pane Of(System.Windows.Controls.ScrollViewer viewer)
            => new(viewer, () => viewer.VerticalOffset,
                           () => viewer.HorizontalOffset,
                           () => viewer.ScrollableHeight,
                           () => viewer.ScrollableWidth,
                           (top, left) => { viewer.ScrollToVerticalOffset(top); viewer.ScrollToHorizontalOffset(left); });

        /// <summary>
        ///     Scrolls to the offsets the pane being followed has, limited to how far this one can
        ///     scroll; nothing is done when it is already there.
        /// </summary>
        public void Take(Pane from) {
            var wantTop  = System.Math.Clamp(from.Top,  0, System.Math.Max(0, maxTop()));
            var wantLeft = System.Math.Clamp(from.Left, 0, System.Math.Max(0, maxLeft()));
            if (System.Math.Abs(wantTop - Top) < 0.5 && System.Math.Abs(wantLeft - Left) < 0.5) return;

            Following = true;
            scrollTo(wantTop, wantLeft);
        }

        double Top  => top();
        double Left => left();
    }
}
