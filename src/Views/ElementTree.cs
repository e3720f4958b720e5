using System.Windows;
using System.Windows.Media;

namespace MediaAnalyzer.Views;

/// <summary>Walking up from an element to the ones that hold it.</summary>
public static class ElementTree
{
    /// <summary>The element's visual parent, or its logical one where it has no visual one (a Run in a
    /// TextBlock, say); null at the top.</summary>
    public static DependencyObject? Parent(DependencyObject element) =>
        (element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null)
        ?? LogicalTreeHelper.GetParent(element);
}
