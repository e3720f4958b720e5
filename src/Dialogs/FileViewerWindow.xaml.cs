using System;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaAnalyzer.Amiga.Formats;
using System.Collections.Generic;
using System.Linq;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Amiga.Hunks;
using MediaAnalyzer.Emulation.M6502;
using MediaAnalyzer.Pictures;
using MediaAnalyzer.Viruses.Xfd;
using MediaAnalyzer.Views;

namespace MediaAnalyzer.Dialogs;

/// <summary>
/// Looks at one file on the disk: its bytes, and when they are an Amiga
/// program, what the program does, as the machine reads it.
/// </summary>
public partial class FileViewerWindow : Window
{
    /// <summary>
    /// Looks a file up by name on the disk, the way an Amiga program
    /// opens one: <c>folder/name</c>, or just <c>name</c> in the folder
    /// of the file it is asked from.
    /// </summary>
    public delegate (string Path, byte[] Data)? DiskFiles(string name, string relativeTo);

    /// <summary>Looks a name up on the disk, or is null.</summary>
    private readonly DiskFiles? files;

    /// <summary>Where the file is on the disk.</summary>
    private readonly string path;

    /// <summary>The path as it is shown in the heading.</summary>
    private readonly string shownPath;

    /// <summary>True when the file is a C64's, in PETSCII.</summary>
    private readonly bool petscii;

    /// <summary>
    /// The assembler source shown as the code, when the window was opened
    /// for one; null otherwise.
    /// </summary>
    private readonly string? code;

    /// <summary>
    /// What <c>Replace</c> does, when the window was opened with one; null
    /// when it was not.
    /// </summary>
    private Action<Window>? replace;

    /// <summary>True while <see cref="BytesChoice"/> is set by this code.</summary>
    private bool choosing;

    /// <summary>
    /// The bytes the strings are worked from: the whole file, or one of
    /// the forms it was unpacked into, whichever the window shows.
    /// </summary>
    private byte[] stringsData = [];

    /// <summary>True while <see cref="stringsData"/> is PETSCII.</summary>
    private bool stringsPetscii;

    /// <summary>
    /// The strings found at the minimum length they were found at, for
    /// when <see cref="runsMinimum"/> changes or another file opens, which
    /// is everything the Find box can keep out of <see cref="StringsList"/>.
    /// </summary>
    private List<TextRun> runs = [];

    /// <summary>The minimum length the strings were found at, which is what they are cached at.</summary>
    private int runsMinimum;

    private const int PictureSection = 3;

    /// <summary>What is decoded and shown when this is a picture, which is everything about it.</summary>
    private PictureFile? pictureFile;
    private WriteableBitmap? frameBitmap;
    private int frameAt;
    private bool showingFrame;

    /// <summary>Counts what Play shows on, against the frames' own lengths, since the screen's refresh is only close to what a frame asks for.</summary>
    private readonly Stopwatch clock = new();

    private TimeSpan nextFrameAt;
    private bool playing;

    /// <summary>The guide that is on the screen, the one that links resolve against.</summary>
    private AmigaGuide? guide;

    /// <summary>The guide's own path and what it is resolved against, which Open needs when a link takes it elsewhere.</summary>
    private string guidePath = "";

    private GuideNode? guideNode;
    private readonly Stack<(string Path, AmigaGuide Guide, GuideNode Node)> retrace = new();

    private readonly CancellationTokenSource closing = new();

    private FileViewerWindow(string path, byte[] data, DiskFiles? files,
        bool petscii, string? shownPath, string? code = null, string? codeHelp = null)
    {
        this.files = files;
        this.path = path;
        this.shownPath = shownPath ?? path;
        this.petscii = petscii;
        this.code = code;
        InitializeComponent();
        Title = "View · " + path;
        HeadingHint.Text = codeHelp ?? "";
        Hex.Petscii = petscii;
        if (petscii)
        {
            CaseChips.Visibility = Visibility.Visible;
            (TrackWindow.LowerCase ? LowerCaseChip : UpperCaseChip).IsChecked = true;
        }
        PreviewKeyDown += OnFrameKey;
        Closed += delegate { Pause(); closing.Cancel(); };
        ShowBytes(data, null);
        if (code is null)
            Unpack(data);
    }

    private void OnReplace(object sender, RoutedEventArgs e) => replace?.Invoke(this);

    /// <summary>Fills in everything a file's bytes are shown as.</summary>
    /// <param name="unpacked">
    /// Which of the file this is unpacked from, when that is what the bytes
    /// are, so the heading says it; null for the file as the disk holds it.
    /// </param>
    private void ShowBytes(byte[] data, string? unpacked)
    {
        string heading = $"{shownPath} · {data.Length:N0} bytes"
            + (unpacked is null ? "" : " · unpacked: " + unpacked);
        Hex.Show(data);
        TextView.Text = AsText(data);
        ShowStrings(data, petscii);

        bool isCode = code is not null || HunkFile.IsLoadFile(data);
        CodeNav.Visibility = isCode ? Visibility.Visible : Visibility.Collapsed;
        if (isCode)
            CodeBox.Text = code ?? Disassembly(data);

        Pause();
        pictureFile = null;
        PictureImage.Source = null;
        bool isPicture = code is null && PictureReader.IsPicture(data);
        PictureNav.Visibility = isPicture ? Visibility.Visible : Visibility.Collapsed;
        if (isPicture)
            try
            {
                var read = PictureReader.Read(data) ?? throw new FormatException("not a picture");
                ShowPicture(read);
                heading += " · " + read.Description;
            }
            catch (FormatException error)
            {
                // Say it could not be read as a picture and show the file
                // the way any other is shown.
                heading += " · picture not decoded: " + error.Message;
                PictureNav.Visibility = Visibility.Collapsed;
            }
        C64Text.Show(HeadingText, heading);

        bool isGuide = code is null && AmigaGuide.IsGuide(data);
        GuideNav.Visibility = isGuide ? Visibility.Visible : Visibility.Collapsed;
        if (isGuide)
            OpenGuide(path, data);

        // The section that was chosen stays while it can be shown; else the
        // one the bytes are best seen in is chosen, also when unpacked bytes
        // would otherwise open on Hex.
        var first = new[] { HexNav, TextNav, StringsNav, GuideNav, CodeNav, PictureNav }
            .FirstOrDefault(n => n.IsChecked == true);
        if (first is null or { Visibility: not Visibility.Visible }
            || (unpacked is not null && first == HexNav))
            (isGuide ? GuideNav
                : isPicture && PictureNav.Visibility == Visibility.Visible ? PictureNav
                : isCode ? CodeNav
                : LooksLikeText(data) ? TextNav : HexNav)
                .IsChecked = true;
    }

    private void OnCaseChecked(object sender, RoutedEventArgs e)
    {
        if (LowerCaseChip is null) return; // the chips are in the markup, built before these handlers run
        C64Text.SetLowerCase(this, LowerCaseChip.IsChecked == true);
    }

    /// <summary>
    /// Unpacks a packed program in the background and offers each form it
    /// came out in to be shown: a C64 program by running its own 6502 code,
    /// any other by xfdmaster.library. The file is only read.
    /// </summary>
    private void Unpack(byte[] data)
    {
        var stored = new BytesItem($"As stored, {data.Length:N0} bytes", data);
        if (petscii)
        {
            if (C64Unpacker.SysAddress(data) is not int sys) return;
            UnpackHint.Text = "The program is run on the program's own 6502 from its SYS "
                + $"{sys}, in a C64's memory as LOAD and RUN leave it, without the C64's ROMs: "
                + "a call into BASIC or the KERNAL returns at once, and is listed here. It is "
                + "taken to have unpacked itself when it jumps into at least 256 "
                + "bytes it wrote that reach into where it was loaded, or hands a new program to "
                + "BASIC. Each step is listed; the last is shown first. A step names its packer "
                + "when the code that unpacked it is a packer's unpacker this program knows, the "
                + "same byte for byte but for the addresses, lengths and keys that change with "
                + "each file: " + string.Join(", ", C64Packers.Known.Select(p => p.Name))
                + ". Any other says packer not known. Nothing is run on this computer, and the "
                + "file is only read.";
            Begin(stored);
            var token = closing.Token;
            Task.Run(() => C64Unpacker.Run(data, token), token).ContinueWith(t =>
            {
                if (t.IsCanceled || closing.IsCancellationRequested) return;
                if (t.Exception is { } failure)
                {
                    Finish(stored, [], "Not unpacked: " + failure.InnerException?.Message, []);
                    return;
                }
                var result = t.Result;
                var steps = result.Steps.Select((s, k) =>
                {
                    string by = s.Packer is { } p ? "packed by " + p.Name : "packer not known";
                    return new BytesItem(
                        $"Step {k + 1}: ${s.Start:X4}–${s.End:X4}, {s.Prg.Length:N0} bytes, {by}",
                        s.Prg, $"step {k + 1}, {by}, {s.How}");
                }).ToList();
                string status = result.Steps.Count == 0
                    ? "Nothing unpacked: " + result.Stopped
                    : $"Unpacked in {result.Steps.Count} step{(result.Steps.Count == 1 ? "" : "s")}; "
                        + "then " + result.Stopped;
                Finish(stored, steps, status, result.Notes);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }

        UnpackHint.Text = "The file is unpacked by xfdmaster.library, run unchanged in the program's "
            + "own Amiga sandbox, as the virus check does: unpacked again while what comes out is "
            + "packed, and split where a linker joined two files. Nothing is run on this computer, "
            + "and the file is only read.";
        var expandToken = closing.Token;
        Task.Run(() => VirusChecker.BuiltInXfd?.Expand(data), expandToken).ContinueWith(t =>
        {
            if (t.IsCanceled || closing.IsCancellationRequested || t.Exception is not null
                || t.Result is not { Packed: true } packed)
                return;
            Begin(stored);
            var steps = packed.Parts.Select(p =>
            {
                var last = p.Steps[^1];
                string by = p.Steps.Count > 1
                    ? ", " + XfdPart.Within(p.Steps.Take(p.Steps.Count - 1)) : "";
                string name = last.Part == 0 ? last.Name : $"{last.Name}, part {last.Part}";
                return new BytesItem($"{name}{by}, {p.Data.Length:N0} bytes", p.Data, name + by);
            }).ToList();
            var outs = packed.Failures.Select(f => f.Name.Length == 0
                ? "Not unpacked: " + f.Reason : f.Name + " does not unpack: " + f.Reason).ToList();
            string status = steps.Count == 0
                ? string.Join("; ", outs)
                : outs.Count == 0 ? "" : string.Join("; ", outs);
            Finish(stored, steps, status, []);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Shows the file as stored before the answer comes.</summary>
    private void Begin(BytesItem stored)
    {
        choosing = true;
        BytesChoice.ItemsSource = new List<BytesItem> { stored };
        BytesChoice.SelectedIndex = 0;
        BytesChoice.IsEnabled = false;
        choosing = false;
        UnpackStatus.Text = "Unpacking…";
        UnpackBar.Visibility = Visibility.Visible;
    }

    /// <summary>Everything the answer held, with the last layer first.</summary>
    private void Finish(BytesItem stored, List<BytesItem> steps, string status,
        IReadOnlyList<string> notes)
    {
        choosing = true;
        BytesChoice.ItemsSource = (from item in new List<BytesItem> { stored }.Concat(steps)
                                   select item).ToList();
        BytesChoice.SelectedIndex = 0;
        BytesChoice.IsEnabled = steps.Count > 0;
        choosing = false;
        UnpackStatus.Text = status;
        UnpackStatus.ToolTip = status.Length > 0 ? status : null;
        if (notes.Count > 0)
            UnpackHint.Text += "\n\nThis run:\n" + string.Join("\n", notes);
        if (steps.Count > 0)
            BytesChoice.SelectedIndex = steps.Count;
    }

    private void OnBytesChosen(object sender, SelectionChangedEventArgs e)
    {
        if (!choosing && BytesChoice.SelectedItem is BytesItem item)
            ShowBytes(item.Data, item.Unpacked);
    }

    private sealed record BytesItem(string Label, byte[] Data, string? Unpacked = null)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Opens a viewer for a piece of code: <c>code</c> is shown as its
    /// assembler source, <c>data</c> as its bytes, and <c>help</c> beside the
    /// heading. With <c>replace</c>, a Replace button calls it.
    /// </summary>
    public static FileViewerWindow OpenCode(Window? owner, string path, byte[] data, string code,
        string help, Action<Window>? replace = null)
    {
        var window = new FileViewerWindow(path, data, null, false, null, code, help) { replace = replace };
        if (replace is not null)
            window.ReplaceBar.Visibility = Visibility.Visible;
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        window.Show();
        return window;
    }

    /// <summary>Opens a viewer for one file of the disk.</summary>
    /// <param name="files">
    /// Looks names up on the disk, for a guide to link to its neighbours
    /// and its input; null for a file that comes out of another.
    /// </param>
    public static FileViewerWindow Open(Window? owner, string path, byte[] data,
        DiskFiles? files = null, bool petscii = false, string? shownPath = null)
    {
        var window = new FileViewerWindow(path, data, files, petscii, shownPath, null, null);
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        window.Show();
        return window;
    }

    /// <summary>The section button that was pressed shows its page and nothing of the others.</summary>
    private void OnSection(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string n }
            && Sections is not null) // XAML InitializeComponent assigns this
            Sections.SelectedIndex = int.Parse(n);
        if (Sections?.SelectedIndex != PictureSection) // XAML InitializeComponent assigns this
            Pause();
    }

    // ---- Strings ----

    private void ShowStrings(byte[] data, bool petscii)
    {
        stringsData = data;
        stringsPetscii = petscii;
        StringsHint.Text = (petscii
            ? "Every run of at least this many PETSCII letters, digits, signs and spaces in a row: "
                + "$20–$5F, and $C1–$DA, the capitals of the C64's lower case set."
            : "Every run of at least this many ASCII letters, digits, signs, spaces and tabs in a row: "
                + "$20–$7E and $09.")
            + " The offset is the byte's in the file, as Hex counts it. Find keeps the runs that hold "
            + "its text, letters in any case.";
        runsMinimum = 0; // a file was chosen: what was found at the last one is someone else's
        OnStringsChanged(this, null!);
    }

    private void OnStringsChanged(object sender, System.Windows.Controls.TextChangedEventArgs? e)
    {
        if (StringsList is null || StringsFind is null || StringsMinimum is null) return;
        // The strings are only worked out again when what decides where
        // one ends has changed; the Find box only filters what was found.
        if (int.TryParse(StringsMinimum.Text, out int minimum) && minimum > 0
            && minimum != runsMinimum)
        {
            runs = TextRuns.Find(stringsData, stringsPetscii, minimum);
            runsMinimum = minimum;
        }
        var shown = TextRuns.Matching(runs, StringsFind.Text).ToList();
        StringsList.ItemsSource = shown;
        StringsCount.Text = StringsFind.Text.Length == 0
            ? $"{shown.Count:N0} strings"
            : $"{shown.Count:N0} of {runs.Count:N0} strings";
    }

    private void OnStringChosen(object sender, MouseButtonEventArgs e)
    {
        if (StringsList.SelectedItem is not TextRun run) return;
        HexNav.IsChecked = true;
        Hex.MoveCursor(run.Offset);
        Hex.Focus();
    }

    // ---- Picture frames ----

    private void ShowPicture(PictureFile p)
    {
        pictureFile = p;
        frameBitmap = new WriteableBitmap(p.Width, p.Height, 96, 96, PixelFormats.Bgra32, null);
        PictureImage.Source = frameBitmap;
        bool animated = p.Frames.Count > 1;
        FrameBar.Visibility = animated ? Visibility.Visible : Visibility.Collapsed;
        FrameSlider.Maximum = p.Frames.Count - 1;
        ShowFrame(0);
    }

    private void ShowFrame(int k)
    {
        var p = pictureFile;
        if (p is null || frameBitmap is null) return;
        frameAt = k;
        frameBitmap.WritePixels(new Int32Rect(0, 0, p.Width, p.Height),
            p.Frames[k].Bgra(), p.Width * 4, 0);
        showingFrame = true;
        FrameSlider.Value = k;
        showingFrame = false;
        FrameText.Text = $"Frame {k + 1} of {p.Frames.Count}";
        FirstFrame.IsEnabled = PreviousFrame.IsEnabled = k > 0;
        NextFrame.IsEnabled = LastFrame.IsEnabled = k < p.Frames.Count - 1;
    }

    private void Play()
    {
        if (playing || pictureFile is not { Frames.Count: > 1 }) return;
        playing = true;
        PlayButton.Content = "Pause";
        clock.Restart();
        nextFrameAt = pictureFile.Frames[frameAt].Duration;
        // Checked on every frame the screen draws, against the clock, so
        // each picture frame keeps its own length.
        CompositionTarget.Rendering += OnRendering;
    }

    private void Pause()
    {
        if (!playing) return;
        playing = false;
        PlayButton.Content = "Play";
        CompositionTarget.Rendering -= OnRendering;
        clock.Stop();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var p = pictureFile;
        if (p is null) return;
        TimeSpan at = clock.Elapsed;
        if (at < nextFrameAt) return;
        int k = frameAt;
        while (at >= nextFrameAt)
        {
            k = (k + 1) % p.Frames.Count;
            nextFrameAt += p.Frames[k].Duration;
            // More than a second behind: start again from now rather than
            // stepping through every frame that was missed.
            if (at - nextFrameAt > TimeSpan.FromSeconds(1))
                nextFrameAt = at + p.Frames[k].Duration;
        }
        ShowFrame(k);
    }

    private void Step(int k)
    {
        Pause();
        if (pictureFile is not null)
            ShowFrame(Math.Clamp(k, 0, pictureFile.Frames.Count - 1));
    }

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        if (playing) Pause();
        else Play();
    }

    private void OnFirstFrame(object sender, RoutedEventArgs e) => Step(0);
    private void OnPreviousFrame(object sender, RoutedEventArgs e) => Step(frameAt - 1);
    private void OnNextFrame(object sender, RoutedEventArgs e) => Step(frameAt + 1);
    private void OnLastFrame(object sender, RoutedEventArgs e) => Step(int.MaxValue);

    private void OnFrameSlider(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!showingFrame && pictureFile is not null)
            Step((int)Math.Round(e.NewValue));
    }

    /// <summary>
    /// The keys a picture is stepped by, while its frames are shown: space
    /// starts and stops it, the arrows go a frame either way, whichever of
    /// the controls has the keyboard.
    /// </summary>
    private void OnFrameKey(object sender, KeyEventArgs e)
    {
        if (Sections.SelectedIndex != PictureSection
            || pictureFile is not { Frames.Count: > 1 })
            return;
        switch (e.Key)
        {
            case Key.Space:
                OnPlay(this, e);
                break;
            case Key.Left:
                Step(frameAt - 1);
                break;
            case Key.Right:
                Step(frameAt + 1);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    // ---- Amiga guides ----

    /// <summary>
    /// Reads a guide and shows its main node; commands in it are shown,
    /// not run.
    /// </summary>
    private void OpenGuide(string path, byte[] data)
    {
        guidePath = path;
        guide = AmigaGuide.Parse(data, name => files?.Invoke(name, path)?.Data);
        ShowNode(guide.Main);
    }

    /// <param name="line">
    /// The source line to bring into view with the node: what a link's
    /// <c>%nodename line</c> part asks for; 0 when there is no line to choose.
    /// </param>
    private void ShowNode(GuideNode? node, int line = 0)
    {
        guideNode = node;
        GuideTitle.Text = node?.Title ?? "This guide has no nodes";

        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            PagePadding = new Thickness(10),
        };
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextPrimaryBrush");
        document.SetResourceReference(FlowDocument.BackgroundProperty, "SurfaceBrush");
        Paragraph? chosen = null; // the last one placed at or before the link's line

        double longest = 0;
        foreach (var paragraph in node?.Paragraphs ?? [])
        {
            var block = GuideParagraphView(paragraph);
            document.Blocks.Add(block);
            if (line > 0 && paragraph.SourceLine <= line)
                chosen = block; // the last one on or before that line

            if (!paragraph.Wrap)
                longest = Math.Max(longest, paragraph.Runs.Sum(r => r.Text.Length));
        }
        // Wide enough to show what was not wrapped, with a horizontal
        // scroll, and to leave the rest to wrap.
        document.PageWidth = longest > 0 ? longest * 13 * 0.56 + 40 : double.NaN;
        GuideView.Document = document;
        if (chosen is not null)
            Dispatcher.BeginInvoke(chosen.BringIntoView, DispatcherPriority.ContextIdle);

        GuideContents.IsEnabled = TocOf(node) is not null;
        GuideIndex.IsEnabled = guide?.Find(node?.Index ?? guide?.GlobalIndex) is not null;
        GuideHelp.IsEnabled = guide?.Find(node?.Help ?? guide?.GlobalHelp) is not null;
        GuideRetrace.IsEnabled = retrace.Count > 0;
        GuidePrev.IsEnabled = Browse(-1) is not null;
        GuideNext.IsEnabled = Browse(+1) is not null;
    }

    /// <summary>One line of source is one run of text.</summary>
    private Paragraph GuideParagraphView(GuideParagraph p)
    {
        var block = new Paragraph
        {
            Margin = new Thickness(p.LeftIndent * 7.15, 0, p.RightIndent * 7.15, 0),
            TextIndent = p.FirstLineIndent * 7.15,
            TextAlignment = p.Align switch
            {
                GuideAlign.Center => TextAlignment.Center,
                GuideAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };
        foreach (var run in p.Runs)
            block.Inlines.Add(GuideInline(run));
        if (p.Runs.Count == 0)
            block.Inlines.Add(new Run(" "));
        return block;
    }

    /// <summary>
    /// One run of a guide's text: a link to a node, a command shown but
    /// not run, or text in its own style and pen, the pens taken from the
    /// theme's colours.
    /// </summary>
    private Inline GuideInline(GuideRun r)
    {
        Inline inline = new Run(r.Text.Replace("\t", "        "));
        if (r.Link is GuideLinkKind.Node)
        {
            var link = new Hyperlink(inline) { ToolTip = r.Target };
            link.Click += delegate { FollowLink(r.Target, r.TargetLine); };
            inline = link;
        }
        else if (r.Link is GuideLinkKind.Inert)
        {
            inline.SetResourceReference(TextElement.ForegroundProperty, "MutedTextBrush");
            inline.ToolTip = "Not run: " + r.Target;
            return inline;
        }
        if (r.Bold) inline.FontWeight = FontWeights.Bold;
        if (r.Italic) inline.FontStyle = FontStyles.Italic;
        if (r.Underline) inline.TextDecorations = System.Windows.TextDecorations.Underline;
        if (r.Link is null && r.Foreground is string colour)
            inline.SetResourceReference(TextElement.ForegroundProperty, colour switch
            {
                "shine" or "fill" or "highlight" => "AccentBrush",
                "shadow" => "MutedTextBrush",
                "background" => "SurfaceBrush",
                _ => "TextPrimaryBrush",
            });
        // a background pen other than the page's own is shown as a marked ground
        if (r.Background is string ground and not "background")
            inline.SetResourceReference(TextElement.BackgroundProperty, "BorderBrush");
        return inline;
    }

    /// <summary>The node the contents button goes to: the one the node names, else the main one; null when that is the node itself.</summary>
    private GuideNode? TocOf(GuideNode? node) =>
        (guide?.Find(node?.Toc) ?? guide?.Main) is { } toc && !ReferenceEquals(toc, node) ? toc : null;

    /// <summary>The neighbour in the file's own order, which is not the order the links take.</summary>
    private GuideNode? Browse(int step)
    {
        if (guide is null || guideNode is null) return null;
        if (guide.Find(step > 0 ? guideNode.Next : guideNode.Prev) is { } named)
            return named;
        int at = guide.Nodes.IndexOf(guideNode) + step;
        return at < 0 || at >= guide.Nodes.Count ? null : guide.Nodes[at];
    }

    private void GoTo(GuideNode? node, int line = 0)
    {
        if (node is null) return;
        if (guide is not null && guideNode is not null)
            retrace.Push((guidePath, guide, guideNode));
        ShowNode(node, line);
    }

    /// <summary>
    /// A node of this guide is gone to; anything else is looked up as a
    /// file of the disk: a guide is shown here, any other file in a viewer
    /// of its own.
    /// </summary>
    private void FollowLink(string target, int line)
    {
        if (guide?.Find(target) is { } local)
        {
            GoTo(local, line);
            return;
        }
        int slash = target.LastIndexOf('/');
        string name = slash < 0 ? target : target[(slash + 1)..];
        (string Path, byte[] Data)? found = slash < 0 ? null
            // a node of another guide: the file is what comes before the slash
            : files?.Invoke(target[..slash], guidePath);
        if (found is null)
        {
            name = "";
            found = files?.Invoke(target, guidePath);
        }
        if (found is not { } hit)
        {
            GuideTitle.Text = target + " is not on this disk";
            return;
        }
        if (!AmigaGuide.IsGuide(hit.Data))
        {
            Open(this, hit.Path, hit.Data, files);
            return;
        }
        if (guide is not null && guideNode is not null)
            retrace.Push((guidePath, guide, guideNode));
        guidePath = hit.Path;
        guide = AmigaGuide.Parse(hit.Data,
            n => files?.Invoke(n, hit.Path)?.Data);
        ShowNode(guide.Find(name) ?? guide.Main, line);
    }

    private void OnGuideContents(object sender, RoutedEventArgs e) => GoTo(TocOf(guideNode));
    private void OnGuideIndex(object sender, RoutedEventArgs e) => GoTo(guide?.Find(guideNode?.Index ?? guide.GlobalIndex));
    private void OnGuideHelp(object sender, RoutedEventArgs e) => GoTo(guide?.Find(guideNode?.Help ?? guide.GlobalHelp));
    private void OnGuidePrev(object sender, RoutedEventArgs e) => GoTo(Browse(-1));
    private void OnGuideNext(object sender, RoutedEventArgs e) => GoTo(Browse(+1));

    private void OnGuideRetrace(object sender, RoutedEventArgs e)
    {
        if (retrace.Count == 0) return;
        var (path, previous, node) = retrace.Pop();
        guidePath = path;
        guide = previous;
        ShowNode(node);
    }

    internal static string AsText(byte[] data)
    {
        var text = new System.Text.StringBuilder(data.Length);
        foreach (byte b in data)
        {
            if (b == 0x0A)
                text.Append("\r\n");       // Amiga newline
            else if (b == 0x09 || (b >= 0x20 && b < 0x7F) || b >= 0xA0)
                text.Append((char)b);      // printable ASCII, TAB and Latin-1
            else if (b != 0x0D)
                text.Append('·');          // everything else is noise
        }
        return text.ToString();
    }

    /// <summary>
    /// True when more than 95% of the first 4 KB of a file are bytes
    /// <see cref="AsText"/> shows as they are, or line ends, so the file
    /// opens on its text.
    /// </summary>
    internal static bool LooksLikeText(byte[] data)
    {
        if (data.Length == 0) return false;
        int sample = Math.Min(data.Length, 4096);
        int printable = 0;
        for (int k = 0; k < sample; k++)
        {
            byte b = data[k];
            if (b is 0x09 or 0x0A or 0x0D or (>= 0x20 and < 0x7F) or >= 0xA0)
                printable++;
        }
        return printable > sample * 0.95;
    }

    /// <summary>Disassemble each hunk, labelled with its symbols.</summary>
    internal static string Disassembly(byte[] data)
    {
        HunkFile file;
        try { file = HunkFile.Parse(data); }
        catch (HunkFormatException error)
        { return "; not readable as an Amiga program: " + error.Message; }

        var text = new System.Text.StringBuilder();
        foreach (var hunk in file.Hunks)
        {
            text.Append($"; hunk {hunk.Index}: {hunk.TypeName}, {hunk.AllocSize:N0} bytes");
            if (hunk.Relocations.Count > 0) text.Append($", {hunk.Relocations.Count} relocations");
            if (hunk.Symbols.Count > 0) text.Append($", {hunk.Symbols.Count} symbols");
            text.Append("\r\n");
            if (hunk.Type == 1001) // only code hunks disassemble
            {
                var symbols = hunk.Symbols.GroupBy(s => s.Offset)
                    .ToDictionary(g => g.Key, g => g.First().Name);
                foreach (var line in Emulation.M68k.Disassembler.Disassemble(hunk.Data, 0, int.MaxValue))
                {
                    if (symbols.TryGetValue(line.Address, out var name))
                        text.Append(name).Append(":\r\n");

                    text.Append(line.Address.ToString("X6")).Append("  ")
                        .Append(string.Join(" ", line.Words.Select(w => w.ToString("X4"))).PadRight(30))
                        .Append(line.Text)
                        .Append("\r\n");
                }
            }
            text.Append("\r\n");
        }
        return text.ToString();
    }
}
