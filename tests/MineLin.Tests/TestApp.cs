using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MineLin.Tests.TestApp))]

namespace MineLin.Tests;

/// <summary>The program's own App under Avalonia's headless platform, for the window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A vault held in memory, for models that must not touch the system's.</summary>
sealed class MemorySecrets(bool available = true) : ISecretStore
{
    public readonly Dictionary<string, string> Values = [];
    public bool Available => available;
    public Task<string?> Read(string key) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task Write(string key, string value) { Values[key] = value; return Task.CompletedTask; }
    public Task Delete(string key) { Values.Remove(key); return Task.CompletedTask; }
}

/// <summary>The demo account signed in to a stand-in of its own (stubs/FrogServer) on a free port, in a folder of its own.
/// With a window, the window is made first, as the program does, so it observes the player the sign-in creates.</summary>
class StandInSession : IAsyncDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("minelin-session-").FullName;
    public WebApplication Server = null!;
    public MainModel Model = null!;
    public MainWindow Window = null!;

    public static async Task<T> SignIn<T>(bool window, Action<AppPreferences>? before = null) where T : StandInSession, new()
    {
        var session = new T();
        session.Server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), 0, Path.Combine(session.Folder, "state.json"));
        session.Model = new MainModel(new FrogClient(server: new Uri(session.Server.Urls.First() + "/")), session.Folder, new MemorySecrets())
            { Username = "demo", Password = "haslo-demo-12345", RememberAccount = false };
        before?.Invoke(session.Model.Preferences);
        if (window) { session.Window = new MainWindow(session.Model); session.Window.Show(); }
        await session.Model.Login();
        Assert.True(session.Model.LoggedIn, session.Model.Error);
        return session;
    }

    public static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(done());
    }

    public async ValueTask DisposeAsync()
    {
        await Model.Shutdown(); Window?.Close(); Model.Dispose(); await Server.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
