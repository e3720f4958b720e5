/*
 * Shows an analysed tape: Show fills the header line, the notes, the chart, the strip and a list
 * that merges found files with silent or unread gaps, ordered by first wave. Choosing a row goes
 * through ShowChosen, which marks the row's span on the strip and fills the fault text and the hex
 * view. BASIC programs and Basicode also get a listing tab, and OnTab then picks which of hex or
 * listing is visible. The tape field is shared by the handlers and is set by Show before any row
 * exists. Saving writes the file's Windows bytes anywhere except over the tape image itself.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Views;

/// <summary>
/// One line of the list of a tape: a file, a silence, or a stretch no loader here reads.
/// </summary>
public sealed class TapeRow
{
    public required string Time { get; init; }
    /// <summary>
    /// Empty defaults leave cells blank for gap rows, which set only Time, Type, Size, Dot and Gap.
    /// </summary>
    public string Loader { get; init; } = "";
    public required string Type { get; init; }
    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    public string Size { get; init; } = "";
    public string Recordings { get; init; } = "";
    public string Sys { get; init; } = "";
    //Null keeps the silence quiet.
    public Brush? Dot { get; init; }
    //Only one of the two is set.
    public TapeFile? File { get; init; }
    public TapeGap? Gap { get; init; }
}

/// <summary>
/// A tape as the files on it: the files the loaders found, and the stretches nothing read.
/// </summary>
public partial class TapeView: System.Windows.Controls.UserControl
{
	/// <summary>
	/// Null until Show gets a tape; Clock reads it unchecked, so rows are only built after it is
	/// set.
	/// </summary>
	private MediaAnalyzer.Tapes.TapeAnalysis? tape;
	///<summary>
	///Raised when the cursor is over the chart or the strip, with text for the status line.
	///</summary>
	public event System.Action<string>? Pointer
	;
	///<summary>
	///Raised with notices and errors, worded for the status line.
	///</summary>
	public event System.Action<string>? Status
	;
	public TapeView()
	{
		InitializeComponent();
		//A tape's bytes are shown as PETSCII.
		this.Hex.Petscii = true;
		this.Listing.FontFamily = C64Text.Font;
		// Chart hover text goes out through this view's own Pointer event, so the host subscribes
		// once.
		this.Chart.Pointer += (t =>
		{
			this.Pointer?.Invoke(t);
			return;
		});
		//The strip reports like the chart does.
		this.Strip.Pointer += (t =>
		{
			this.Pointer?.Invoke(t);
			return;
		});
		// Starts empty: the header asks for a tape and the notes line is hidden.
		this.Show( null );
		return;
	}
	///<summary>
	///Show this tape, or nothing.
	///</summary>
	public void Show( MediaAnalyzer.Tapes.TapeAnalysis? a )
	{
		this.tape = a;
		this.Chart.Show( a );
		this.Strip.Show( a );
		// Cleared before ShowChosen(null), so nothing from the previous tape stays chosen.
		this.List.ItemsSource = null;
		this.ShowChosen( null );
		if (a is null)
		{
			this.TapeLine.Text = "Open a tape image";
			this.NotesLine.Visibility = System.Windows.Visibility.Collapsed;
		}
		else
		{
			MediaAnalyzer.Tapes.TapeImage im = a.Tape;
			System.TimeSpan len = System.TimeSpan.FromSeconds( im.Seconds );
			// Minutes are truncated and seconds padded, so 754.3 s reads 12:34.
			this.TapeLine.Text = $"{im.Name} · {im.Format} · {im.MachineName} · {im.VideoName} · {im.MachineClock:N0} Hz · {(int) len.TotalMinutes}:{len.Seconds:00} · {im.Pulses.Length:N0} pulses · SHA-1 {System.Convert.ToHexString( im.Hashes.Sha1 ).ToLowerInvariant()}";
			// Image notes come first, then analysis notes, then the wrong-machine warning; the
			// line is hidden when there are none.
			System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>( im.Notes );
			notes.AddRange( a.Notes );
			if (a.WrongMachine is string wrong)
			{
				notes.Add( wrong );
			}
			this.NotesText.Text = string.Join( "\n", notes );
			this.NotesLine.Visibility = (notes.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			this.List.ItemsSource = this.Rows( a );
		}
		return;
	}
	private string Clock( int wave )
	{
		// Rounds to a tenth before splitting, so 125.46 s gives 125.5 and reads 2:05.5.
		double s = System.Math.Round( this.tape!.SecondsAt( wave ), 1 );
		return $"{(int)(s/60):0}:{(s%60):00.0}";
	}
	private System.Collections.Generic.List<MediaAnalyzer.Views.TapeRow> Rows( MediaAnalyzer.Tapes.TapeAnalysis a )
	{
		var good = (System.Windows.Media.Brush) this.FindResource( "TrackGoodBrush" );
		var bad = (System.Windows.Media.Brush) this.FindResource( "TrackErrorBrush" );
		var absent = (System.Windows.Media.Brush) this.FindResource( "TrackAbsentBrush" );
		// Each row is paired with its first wave so files and gaps interleave by position; OrderBy
		// is stable, so at an equal wave files stay ahead of gaps.
		System.Collections.Generic.List<(int, MediaAnalyzer.Views.TapeRow)> order = new System.Collections.Generic.List<(System.Int32, MediaAnalyzer.Views.TapeRow)>();
		foreach (MediaAnalyzer.Tapes.TapeFile f in a.Files)
		{
			// Read content gives its length; an unread program falls back to its address span,
			// e.g. $0801–$0A00 gives 511; anything else counts 0.
			int size = f.Content?.Length ?? (f.IsProgram ? (f.End - f.Start) : 0);
			order.Add( (f.FirstWave, new TapeRow
			{ 
				Time = this.Clock( f.FirstWave ), 
				Loader = f.Loader.Name, 
				Type = f.TypeName, 
				Name = f.Name,
				Address = f.IsProgram ? $"${f.Start:X4}–${f.End:X4}" : "",
				Size = ((f.Type == TapeFileType.EndOfTape) ? "" : $"{size:N0}"), 
				Recordings = f.Recordings, 
				Sys = (f.Prg is byte[] p && CbmBasic.IsProgram( p )) ? (CbmBasic.SysLine( p, CbmBasic.DialectOf( f.Machine ), f.Machine )??"")  : "", 
				Dot = (f.ContentGood ? good : bad), 
				File = f
			} ) );
		}
		// Gaps carry no loader, name or address, so those cells stay blank.
		foreach (MediaAnalyzer.Tapes.TapeGap g in a.Gaps)
		{
			order.Add( (g.FirstWave, new MediaAnalyzer.Views.TapeRow
			{ 
				Time = this.Clock( g.FirstWave ), 
				Type = (g.Silent ? "Silence" : "Not read"),
				Size = $"{ g.EndPulse - g.FirstPulse:N0} pulses, {g.Seconds:F1} s", 
				Dot = (g.Silent ? (System.Windows.Media.Brush?) null : absent), 
				Gap = g
			} ) );
		}
		return order.OrderBy( r => r.Item1 ).Select( r => r.Item2 ).ToList();
	}
	private void OnRowChosen( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
	{
		this.ShowChosen( this.List.SelectedItem as MediaAnalyzer.Views.TapeRow );
		return;
	}
	private void ShowChosen( MediaAnalyzer.Views.TapeRow? row )
	{
		// Every detail widget is reset first, so each branch shows only what it sets; a file
		// without bytes keeps the tabs hidden and Save disabled.
		this.Faults.Text = "";
		this.Tabs.Visibility = (System.Windows.Visibility.Collapsed);
		this.Hex.Visibility = (System.Windows.Visibility.Collapsed);
		this.Listing.Visibility = (System.Windows.Visibility.Collapsed);
		this.SaveButton.IsEnabled = false;
		MediaAnalyzer.Views.C64Text.Show( this.ChosenTitle, "" );
		if (row is null || this.tape is null)
		{
            // No row, or no tape, just clears the strip mark.
            this.Strip.Unmark();
		}
		else if (row.Gap is MediaAnalyzer.Tapes.TapeGap g)
		{
			this.ChosenTitle.Text = row.Type;
			this.Faults.Text = ((g.Silent) ? $"{g.Seconds:F1} s with no wave shorter than {6.72:F1} ms." : $"{g.Seconds:F1} s, {(g.EndPulse-g.FirstPulse):N0} pulses that no loader here reads.");
            this.Strip.Mark( g.FirstWave, g.EndWave );
		}
		else
		{
			// With Gap null, File is taken to be set.
			MediaAnalyzer.Tapes.TapeFile f = row.File!;
			MediaAnalyzer.Views.C64Text.Show( this.ChosenTitle, ((f.Name.Length > 0) ? f.Name : f.TypeName) );
			// Fault notes take priority; without them the message depends on whether the file is
			// Basicode.
			this.Faults.Text = ((f.Notes.Count > 0) ? string.Join( "\n", f.Notes ) : (f.IsBasicode ? "Every byte read right, and the checksum agrees." : "Every block read right in both recordings."));
            this.Strip.Mark( f.FirstWave, f.EndWave );
			byte[]? window = MediaAnalyzer.Views.TapeView.Bytes( f );
			if (window is not null)
			{
				// The tabs show even faulty bytes, but saving needs content that read right.
				this.SaveButton.IsEnabled = f.ContentGood;
				this.Tabs.Visibility = (System.Windows.Visibility.Visible);
				this.Hex.Show( window, 0L, null );
				bool isBasicProgram = f.IsProgram && CbmBasic.IsProgram( window );
				if (f.IsBasicode)
				{
					// One Listing control is reused, so its font is set on every choice.
					this.Listing.FontFamily = new FontFamily( "Consolas" );
				}
				else
				{
					this.Listing.FontFamily = C64Text.Font;
				}
				this.ListingTab.Visibility = ((isBasicProgram || f.IsBasicode) ? (System.Windows.Visibility.Visible) : (System.Windows.Visibility.Collapsed));
				MediaAnalyzer.Views.C64Text.Show( this.Listing, (isBasicProgram ? string.Join( "\n", CbmBasic.List( window, CbmBasic.DialectOf( f.Machine ), f.Machine ) ) : (f.IsBasicode ? MediaAnalyzer.Tapes.Basicode.Text( window, f.Type == TapeFileType.BasicodeData, true ) : "")) );
				// With no listing to show, the hex tab is checked so the chosen tab matches what
				// is visible.
				if (!isBasicProgram && !f.IsBasicode)
				{
					this.HexTab.IsChecked = true;
				}
				// Applies the tab choice now, since both panes were collapsed at the top of this
				// method.
				this.OnTab( this, new RoutedEventArgs() );
			}
		}
		return;
	}
	private void OnRowRightClick( object sender, System.Windows.Input.MouseButtonEventArgs e )
	{
		// Walks up from the clicked element to its DataGridRow, stopping at the list, so a click
		// outside any row selects nothing.
		DependencyObject? o = e.OriginalSource as DependencyObject;
		while (o is not null && o != this.List)
		{
			if (o is DataGridRow r)
			{
				this.List.SelectedItem = r.Item;
				break;
			}
			o = ElementTree.Parent( o );
		}
		return;
	}
	private void OnRowMenuOpening( object sender, ContextMenuEventArgs e )
	{
		// The send menu is hidden first and shown again only for a file row; if it stays hidden
		// the menu is cancelled, so gap rows open no menu.
		EmulatorMenu.Hide( this.SendMenu );
		if (this.tape is not null && this.List.SelectedItem is MediaAnalyzer.Views.TapeRow row && row.File is MediaAnalyzer.Tapes.TapeFile f)
		{
			EmulatorMenu.ForTape(Window.GetWindow( this ), this.SendMenu, this.tape, f, this.Status );
		}
		if (this.SendMenu.Visibility != System.Windows.Visibility.Visible)
		{
			e.Handled = true;
		}
		return;
	}
	private static byte[]? Bytes( MediaAnalyzer.Tapes.TapeFile f )
	{
		// The Prg bytes win over Content when both are set.
		return f.Prg ?? f.Content;
	}
	private void OnTab( object sender, System.Windows.RoutedEventArgs e )
	{
		// Tabs can still be null if a tab event fires while the control is being loaded.
		if (this.Tabs is not null && this.Tabs.Visibility == System.Windows.Visibility.Visible)
		{
			// A checked listing tab counts only while it is visible; otherwise hex shows.
			bool listing = this.ListingTab.IsChecked == true && this.ListingTab.Visibility == System.Windows.Visibility.Visible;
			this.Hex.Visibility = ((listing) ? (System.Windows.Visibility.Collapsed) : (System.Windows.Visibility.Visible));
			this.Listing.Visibility = ((listing) ? (System.Windows.Visibility.Visible) : (System.Windows.Visibility.Collapsed));
		}
		return;
	}
	private void OnViewFile( object sender, System.Windows.Input.MouseButtonEventArgs e )
	{
		if (this.List.SelectedItem is MediaAnalyzer.Views.TapeRow row && row.File is MediaAnalyzer.Tapes.TapeFile f && this.tape is not null)
		{
			string caption = ((f.Name.Length > 0) ? f.Name : f.TypeName);
			// Null means not every byte was read; end-of-tape markers close silently with no
			// message.
			byte[]? bytes = f.WindowsBytes;
			if (bytes is null)
			{
				if (f.Type != TapeFileType.EndOfTape)
				{
					MessageDialog.Show( Window.GetWindow( this ), "View file", "Not read whole", "Not every byte of this file was read right, so there are no whole bytes to show. What went wrong is listed to the right of the file list." );
				}
			}
			else
			{
				// The window title uses the name as plain text, and the last argument keeps the
				// raw caption.
				FileViewerWindow.Open( Window.GetWindow( this ), this.tape.Tape.Name + " › " + Petscii.ScreenToPlain( caption, false ), bytes, null, !f.IsBasicode, this.tape.Tape.Name + " › " + caption );
			}
		}
		return;
	}
	private void OnSaveFile( object sender, System.Windows.RoutedEventArgs e )
	{
		// Save is disabled for such rows, but every condition is checked again here.
		if (this.List.SelectedItem is MediaAnalyzer.Views.TapeRow row && row.File is MediaAnalyzer.Tapes.TapeFile f && f.ContentGood && this.tape is not null && f.WindowsBytes is byte[] content)
		{
			string extension = "." + f.WindowsExtension;
			// The stem comes from the raw name bytes with trailing spaces trimmed; an empty stem
			// becomes "file".
			string stem = Petscii.ToPlain( f.NameBytes, false ).TrimEnd();
			var dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Title = "Save the file";
			dialog.Filter = (f.IsBasicode ? "Text file (*.txt)|*.txt" : (f.IsProgram ? "Program (*.prg)|*.prg" : "Sequential file (*.seq)|*.seq"));
			dialog.InitialDirectory = Path.GetDirectoryName( this.tape.Tape.Path );
			dialog.FileName = (FileExport.WindowsName( (stem.Length > 0) ? stem : "file" ) + extension);
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			if (dialog.ShowDialog( Window.GetWindow( this ) ) == true)
			{
				// Full paths are compared ignoring case, so another spelling of the tape image's
				// path is still refused.
				if (string.Equals( Path.GetFullPath( dialog.FileName ), Path.GetFullPath( this.tape.Tape.Path ), System.StringComparison.OrdinalIgnoreCase ))
				{
					MessageDialog.Show( Window.GetWindow( this ), "Save file", "That is the original", "The original is never written. Choose another name." );
				}
				else
				{
					try
					{
						File.WriteAllBytes( dialog.FileName, content );
						this.Status?.Invoke( "Wrote " + dialog.FileName );
					}
					catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
					{
						MessageDialog.Show( Window.GetWindow( this ), "Save file", "The file could not be written", ex.Message );
					}
				}
			}
		}
		return;
	}
}
