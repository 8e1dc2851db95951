using System.Windows;
using System.Windows.Controls;

namespace PanotourStudio.Dialogs;

/// <summary>Shown, not modal, while a long task runs.</summary>
public sealed class ProgressWindow : Window
{
    public ProgressWindow(string message)
    {
        Title = "请稍候";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new Thickness(0, 12, 0, 0) });
        Content = content;
    }
}
