using System.Windows;
using System.Windows.Documents;

namespace PanotourStudio;

/// <summary>Shows the scene being dragged in the scene list under the pointer.</summary>
internal sealed class SceneDragAdorner : Adorner
{
    public SceneDragAdorner(UIElement adornedElement) : base(adornedElement) { }
}
