using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MineLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assumes DataContext is a MainWindowVM by close time; otherwise this throws.
    /// </summary>
    public MainWindow() => Closing += (_, _) => ((MainWindowVM)DataContext!).OnWindowClosing();
}
