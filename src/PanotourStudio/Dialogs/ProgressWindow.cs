using System.Windows;

namespace PanotourStudio.Dialogs;

/// <summary>Shown, not modal, while a long task runs.</summary>
public sealed class ProgressWindow : Window
{
    public ProgressWindow(string message) => throw new NotImplementedException();
}
