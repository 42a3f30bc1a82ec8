using Avalonia.Controls;

namespace MineLin.Desktop;

public partial class MainWindow : Window
{
}
