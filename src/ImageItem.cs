using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MediaAnalyzer;

/// <summary>One of the files in the list, along with where it and we have got to with it.</summary>
public sealed partial class ImageItem : ObservableObject
{
    public required string Path { get; init; }
    public required string Name { get; init; }

    [ObservableProperty]
    private Brush _dot = Brushes.Gray;

    [ObservableProperty]
    private ImageState _state;
}
