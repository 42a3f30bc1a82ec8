using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace MineLin.Desktop;

public partial class App : Application
{
	internal static string? VerificationInput;

	public override void Initialize()
	{
		AvaloniaXamlLoader.Load(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

			// Last line of defense: a stray UI exception gets logged and shown
			// in-app instead of tearing the whole process down.
			Dispatcher.UIThread.UnhandledException += (_, e) =>
			{
				// Setting Handled keeps the dispatcher from rethrowing, which would end the
				// process.
				e.Handled = true;
				Report(desktop, e.Exception, "UI");
			};

			// Verification run: the probes run in a throwaway model pointed at a
			// temp folder, then the window closes.
			string? verify = VerificationInput;
			if (verify is not null)
			{
				// Cleared before use so the verification path is taken once per process, even if
				// framework initialization runs again.
				VerificationInput = null;
				// A fresh GUID folder under the temp path keeps each run's workspace apart from
				// earlier runs and from the user's data.
				var model = new MainModel(null, Path.Combine(Path.GetTempPath(),
					"MineLin-verify-" + Guid.NewGuid()), null);
				var verifyWindow = new MainWindow(model);
				desktop.MainWindow = verifyWindow;

				// Opened can fire again if the window is reshown; this flag keeps the probes to a
				// single run per window.
				bool started = false;
				verifyWindow.Opened += async (_, _) =>
				{
					if (started) return;
					started = true;
					await WindowDiagnostics.Run(verifyWindow, model, verify);
					verifyWindow.Close();
				};
			}
			else
			{
				desktop.MainWindow = new MainWindow();
			}
		}

		base.OnFrameworkInitializationCompleted();
	}

	private static void Report(IClassicDesktopStyleApplicationLifetime desktop, Exception error, string source)
	{
		// Cancellation is not reported as an error.
		if (error is OperationCanceledException) return;
		// Until a window with a MainModel exists, errors go only to the log file.
		if (desktop.MainWindow?.DataContext is MainModel model)
			model.Unexpected(error, source);
		else
			ErrorLog.Write(error, source);
	}

	// Hooks for errors outside any dispatcher (background tasks, library work).
	internal static void InstallErrorHandlers()
	{
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
			ErrorLog.Write(e.ExceptionObject as Exception, e.IsTerminating ? "AppDomain (fatal)" : "AppDomain");

		TaskScheduler.UnobservedTaskException += (_, e) =>
		{
			// Marked observed before the cancellation check, so even ignored cancellations never
			// escalate.
			e.SetObserved();
			// A task that only ended in cancellation is not worth a crash log.
			if (e.Exception.InnerExceptions.All(x => x is OperationCanceledException)) return;
			if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
				Dispatcher.UIThread.Post(() => Report(desktop, e.Exception, "Task"));
			else
				ErrorLog.Write(e.Exception, "Task");
		};
	}
}
