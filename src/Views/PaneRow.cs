using CommunityToolkit.Mvvm.ComponentModel;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Views;

/// <summary>One row of a file pane: a Windows file or folder, a disk's entry, or a tape's file, with
/// what the pane's columns show of it. The size is filled in later for a folder, so it is observed.</summary>
public sealed partial class PaneRow : ObservableObject
{
    /// <summary>The name as the list shows it, a folder's with a separator after it.</summary>
    public string Name { get; set; } = "";

    /// <summary>The name alone, as it is matched, renamed and written.</summary>
    public string BareName { get; set; } = "";

    /// <summary>A Commodore name in screen codes, for the C64's own characters.</summary>
    public string? ScreenName { get; set; }

    public DiskEntry? Entry { get; set; }
    public TapeFile? TapeFile { get; set; }

    /// <summary>A Windows file's or folder's full path.</summary>
    public string? FullPath { get; set; }

    public bool IsFolder { get; set; }

    /// <summary>The row of a folder being made, until it is named.</summary>
    public bool IsNew { get; set; }

    public string Protection { get; set; } = "";
    public string DateText { get; set; } = "";
    public string Virus { get; set; } = "";
    public string Problems { get; set; } = "";

    /// <summary>A deleted or scratched entry, shown grey.</summary>
    public bool IsDeleted => Entry?.Deleted == true;

    [ObservableProperty]
    private long? _bytes;

    [ObservableProperty]
    private string _sizeText = "";
}
