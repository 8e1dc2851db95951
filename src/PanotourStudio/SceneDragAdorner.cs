using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PanotourStudio;

/// <summary>Shows the scene being dragged in the scene list under the pointer.</summary>
internal sealed class SceneDragAdorner : Adorner
{
    private readonly string _name;
    private Point _position;

    public SceneDragAdorner(UIElement adornedElement, string name) : base(adornedElement)
    {
        _name = name;
        // The drop must reach the list item under the pointer, not the adorner.
        IsHitTestVisible = false;
    }

    /// <summary>Moves the label to the pointer, given relative to the adorned list.</summary>
    public void MoveTo(Point position)
    {
        _position = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var text = new FormattedText(_name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), 13, Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var box = new Rect(_position.X + 12, _position.Y + 4, text.Width + 12, text.Height + 6);
        drawingContext.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(200, 0, 120, 215)), null, box, 3, 3);
        drawingContext.DrawText(text, new Point(box.X + 6, box.Y + 3));
    }
}
