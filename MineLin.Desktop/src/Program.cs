using System;
using Avalonia;

namespace MineLin.Desktop;

internal static class Program
{
  [STAThread]
  public static int Main(string[] args)
  {
    // Error handlers go in first so failures in the diagnostic modes are handled too.
    App.InstallErrorHandlers();
    if (Array.Exists(args, arg => arg == "--diagnose-engine"))
    {
      return EngineDiagnostics.Run();
    }
    if (Array.Exists(args, arg => arg == "--diagnose-source"))
    {
      return SourceDiagnostics.Run().GetAwaiter().GetResult();
    }
    if (Array.Exists(args, arg => arg == "--diagnose-window"))
    {
      // Window diagnosis still starts the normal UI but first takes all of standard input, so it
      // blocks until input ends.
      App.VerificationInput = Console.In.ReadToEnd();
    }
    BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    return 0;
  }

  public static AppBuilder BuildAvaloniaApp()
  {
    return AppBuilder.Configure<App>()
      .UsePlatformDetect()
      // No window has a menu of its own, so X11 windows and pop-ups do not register one with a
      // desktop's global menu service; the tray menu is exported apart from this.
      .With(new X11PlatformOptions { UseDBusMenu = false })
      .WithInterFont();
  }
}
