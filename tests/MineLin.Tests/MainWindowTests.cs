/*
 * Opens the Avalonia main window headlessly on a MainModel built with a null first argument, a
 * temp folder and in-memory secrets, and expects sign-in shown with navigation hidden.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnSignIn()
    {
        var folder = Directory.CreateTempSubdirectory("minelin-window-").FullName;
        var model = new MainModel(null, folder, new MemorySecrets());
        var window = new MainWindow(model);
        window.Show();
        Assert.True(model.LoginVisible);
        Assert.False(window.FindControl<Control>("NavigationPanel")!.IsEffectivelyVisible);
        window.Close();
    }
}
