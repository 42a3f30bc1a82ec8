using Avalonia;
using Avalonia.Headless;
using MineLin.Core;

[assembly: AvaloniaTestApplication(typeof(MineLin.Tests.TestApp))]

namespace MineLin.Tests;

/// <summary>The program's own App under Avalonia's headless platform, for the window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MineLin.Desktop.App>()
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
