/*
 * Drives sign-in, remembered accounts, offline sign-in, the encrypted catalogue cache, password
 * change and error logging through MainModel and the Avalonia windows. Each test runs against a
 * StandIn server that InitializeAsync starts fresh. Before any test, a module initializer fixes
 * the environment once per process. It picks the port that FrogClient.Production reads, points the
 * session bus at nothing and gives XDG_DATA_HOME a temp folder. Every MainModel is built through
 * Model, which records it so DisposeAsync can shut it down before the server stops and the folder
 * is deleted. SignIn fills Username and Password on a given or new model and then calls Login.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FrogServer;
using Microsoft.AspNetCore.Builder;
using MineLin.Core;
using MineLin.Desktop;
using Xunit;

namespace MineLin.Tests;

/// <summary>
/// Sign-in and accounts through MainModel and the windows against the stand-in (stubs/FrogServer). The password change
/// posts to FrogClient.Production, which reads MINELIN_SOURCE once, so the stand-in listens on the port set there.
/// </summary>
public sealed class AccountTests : IAsyncLifetime
{
    /// <summary>
    /// Set before any test runs: the source address, a session bus that does not exist (secret-tool fails instead of
    /// reaching the user's own keyring) and a data home of its own (logs/errors.log of DefaultDataDirectory).
    /// </summary>
    [ModuleInitializer]
    internal static void SetEnvironment()
    {
        // Binding to port 0 lets the operating system choose a free loopback port. The port is
        // read from LocalEndpoint and the listener is stopped, so the StandIn server can bind that
        // same port in InitializeAsync.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Environment.SetEnvironmentVariable("MINELIN_SOURCE", $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
        free.Stop();
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=/nonexistent");
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME. That is how the tests
        // below find MineLin/logs/errors.log inside this temp folder rather than in the user's
        // home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("minelin-xdg-").FullName);
    }

    /// <summary>
    /// Most tests sign in with this pair, so data.json must hold it as an active account with this
    /// password.
    /// </summary>
    const string Demo = "demo", DemoPassword = "haslo-demo-12345";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty folder. The folder
    /// serves as MainModel's data directory (accounts.json, cache) and holds the server's
    /// state.json.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("minelin-accounts-").FullName;
    /// <summary>
    /// Shared by every model a test builds unless another store is passed. A second MainModel
    /// therefore sees the passwords and catalogue keys the first one saved.
    /// </summary>
    readonly MemorySecrets vault = new();
    readonly List<MainModel> models = [];
    WebApplication server = null!;

    /// <summary>
    /// Runs before each test. The server listens on FrogClient.Production.Port, the port chosen in
    /// SetEnvironment, and keeps its state in this test's folder.
    /// </summary>
    public async Task InitializeAsync() =>
        server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), FrogClient.Production.Port, Path.Combine(folder, "state.json"));

    public async Task DisposeAsync()
    {
        // Models are shut down and disposed before the server goes, so their shutdown still runs
        // while it is up. An IOException from the folder delete is swallowed so cleanup cannot
        // fail a test.
        foreach (var model in models) { await model.Shutdown(); model.Dispose(); }
        await server.DisposeAsync();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    MainModel Model(string? data = null, ISecretStore? secrets = null)
    {
        // Null arguments fall back to the test folder and the shared vault. Passing another folder
        // or store gives a model that shares nothing with the others.
        var model = new MainModel(new FrogClient(), data ?? folder, secrets ?? vault);
        models.Add(model);
        return model;
    }

    async Task<MainModel> SignIn(string user = Demo, string password = DemoPassword, bool offline = false, MainModel? model = null)
    {
        // Reusing a passed model lets a test sign in, log out and sign in again on one instance.
        // The offline flag is handed straight to Login.
        model ??= Model();
        (model.Username, model.Password) = (user, password);
        await model.Login(offline);
        return model;
    }

    /// <summary>
    /// Builds an Account with an empty password and takes its Identity. Assertions use it to form
    /// vault keys such as account-password-&lt;Identity&gt;, so they expect the identity not to
    /// depend on the password.
    /// </summary>
    static string Id(string user) => new Account(user, "").Identity;

    [Fact]
    public async Task SignInOnlineRemembersThePasswordInTheVault()
    {
        var model = await SignIn();
        Assert.True(model.LoggedIn, model.Error);
        Assert.Equal((Demo, false), (model.AccountLabel, model.LoginVisible));
        Assert.NotEmpty(model.Items);
        // The vault entry is keyed by the account-password- prefix plus the identity and holds the
        // plain password as typed.
        Assert.Equal(DemoPassword, vault.Values["account-password-" + Id(Demo)]);
        var saved = Assert.Single(model.SavedAccounts);
        Assert.Equal((Demo, Demo), (saved.Username, saved.Name));
        // accounts.json marks the remembered account by writing its Id under Last.
        Assert.Contains("\"Last\":\"" + saved.Id + "\"", File.ReadAllText(Path.Combine(folder, "accounts.json")));
    }

    [Fact]
    public async Task SignInRefusesEmptyFieldsWrongPasswordAndInactiveAccount()
    {
        var model = Model();
        // One model is reused for all three cases. Each refusal must therefore leave LoggedIn
        // false and replace Error, even after an earlier failure on the same instance.
        foreach (var (user, password, message) in new[] {
            ("", DemoPassword, "Wpisz login i hasło."),
            (Demo, "zle-haslo", "Nieprawidłowy login lub hasło."), ("wygasle", "haslo-wygasle-12345", "Konto jest nieaktywne lub wygasło.") })
        {
            await SignIn(user, password, model: model);
            Assert.Equal((false, message), (model.LoggedIn, model.Error));
        }
        // Nothing refused is remembered.
        Assert.Empty(vault.Values);
        Assert.Empty(model.SavedAccounts);
    }

    [AvaloniaFact]
    public async Task RememberedAccountSignsInAtTheNextStartBehindTheLaunchOverlayUntilLogout()
    {
        // This first sign-in only remembers the account. The window gets a new model that must
        // find it in accounts.json and the shared vault.
        await SignIn();
        var model = Model();
        // With restoreAccount true, the window signs the remembered account in by itself while
        // LaunchOverlay is shown.
        var window = new MainWindow(model, restoreAccount: true);
        window.Show();
        var overlay = window.FindControl<Control>("LaunchOverlay")!;
        Assert.True(overlay.IsVisible);
        // Waits up to 200 × 25 ms = 5 s for the overlay to hide, running queued UI-thread work
        // with RunJobs between delays.
        for (var i = 0; i < 200 && overlay.IsVisible; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(model.LoggedIn, model.Error);
        Assert.False(overlay.IsVisible);
        Assert.Equal(Demo, model.AccountLabel);

        await model.Logout();
        // Logout clears the password field and shows the login form again.
        Assert.Equal((false, true, ""), (model.LoggedIn, model.LoginVisible, model.Password));
        window.Close();
        // Logging out stops the automatic sign-in; the account stays on the list.
        var next = Model();
        await next.RestoreAccount();
        Assert.False(next.LoggedIn);
        Assert.Single(next.SavedAccounts);
    }

    [Fact]
    public async Task OfflineSignInOpensOnlyWhatTheDeviceHolds()
    {
        // Refused before this device has anything of the account.
        var model = await SignIn(offline: true);
        Assert.Equal((false, "Na tym urządzeniu nie ma zapisanych danych tego konta. Zaloguj się online."), (model.LoggedIn, model.Error));
        // An online sign-in on the same model fills this device's cache. After it, offline sign-in
        // has something to open.
        await model.Logout();
        Assert.True((await SignIn(model: model)).LoggedIn);
        await model.Logout();

        // The server is gone; the cached catalogue opens without asking it.
        await server.DisposeAsync();
        await SignIn(offline: true, model: model);
        Assert.True(model.LoggedIn, model.Error);
        Assert.NotEmpty(model.Items);
        // An offline session refuses both the password change and the usage query with a
        // SourceException that carries these messages.
        Assert.Equal("Zmiana hasła wymaga ponownego zalogowania online.",
            (await Assert.ThrowsAsync<SourceException>(() => model.ChangePassword(DemoPassword, "nowe-haslo-demo-123", "nowe-haslo-demo-123"))).Message);
        Assert.Equal("Praca offline: zaloguj się ponownie po odzyskaniu połączenia ze źródłem.",
            (await Assert.ThrowsAsync<SourceException>(model.AccountUsage)).Message);
        // A new server replaces the disposed one for DisposeAsync. Port 0 lets it bind any free
        // port.
        server = await StandIn.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), 0, Path.Combine(folder, "state.json"));
    }

    [Fact]
    public async Task CatalogueCacheIsEncryptedUnderEachAccountsOwnKey()
    {
        await SignIn();
        var id = Id(Demo);
        // The catalogue key is kept in the vault as Base64 and decodes to 32 bytes, that is 256
        // bits.
        Assert.Equal(32, Convert.FromBase64String(vault.Values["catalog-key-" + id]).Length);
        var files = Directory.GetFiles(Path.Combine(folder, "cache"));
        Assert.NotEmpty(files);
        // Every cache file name starts with the account identity and a hyphen, so files of
        // different accounts never share a name.
        Assert.All(files, file => Assert.StartsWith(id + "-", Path.GetFileName(file)));
        // A catalogue title must not appear in any file's text, which shows the contents are not
        // stored readable.
        Assert.DoesNotContain(files, file => File.ReadAllText(file).Contains("Wielka ucieczka"));

        // Without the key (another vault) the files open nothing: offline sign-in finds no data.
        var other = await SignIn(offline: true, model: Model(secrets: new MemorySecrets()));
        Assert.Equal((false, "Na tym urządzeniu nie ma zapisanych danych tego konta. Zaloguj się online."), (other.LoggedIn, other.Error));
    }

    [AvaloniaFact]
    public async Task SavedAccountsAreChosenRenamedSwitchedAndRemoved()
    {
        var model = await SignIn();
        var saved = model.SavedAccounts[0];
        // Names are trimmed on rename, and a blank name falls back to the username, as the next
        // step checks.
        model.RenameSavedAccount(saved, "  Konto domowe ");
        Assert.Equal("Konto domowe", model.SavedAccounts[0].Name);
        model.RenameSavedAccount(model.SavedAccounts[0], " ");
        Assert.Equal(Demo, model.SavedAccounts[0].Name);

        // Moje konto's "Przełącz" logs out and signs the chosen account in again.
        var window = new AccountWindow(model);
        window.Show();
        // Finds a button in the window's visual tree by its string content and throws if none
        // matches.
        Button Named(string text) => window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);
        await model.Logout();
        // The click comes after Logout because this button signs the chosen account in again. The
        // loop then pumps the dispatcher for up to 5 s until LoggedIn turns true.
        Named("Przełącz").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 200 && !model.LoggedIn; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(model.LoggedIn, model.Error);

        await model.Logout();
        await model.SelectSavedAccount(model.SavedAccounts[0]);
        // Choosing a saved account fills the username and the password held in the vault, and
        // turns RememberAccount on.
        Assert.Equal((Demo, DemoPassword, true), (model.Username, model.Password, model.RememberAccount));
        await model.RemoveSavedAccount(model.SavedAccounts[0]);
        Assert.Empty(model.SavedAccounts);
        // Removing an account also deletes its password from the vault.
        Assert.False(vault.Values.ContainsKey("account-password-" + Id(Demo)));
        // A removed account is chosen with an empty password and no remembering.
        await model.SelectSavedAccount(saved);
        Assert.Equal(("", false), (model.Password, model.RememberAccount));
    }

    [Fact]
    public async Task AccountUsageAndCatalogueRefresh()
    {
        var model = await SignIn();
        // The label counts active connections against the limit held by the StandIn account data,
        // here 0 of 2.
        Assert.Equal("Aktywne połączenia: 0 z 2.", (await model.AccountUsage())?.Label);
        var before = model.Items.Count;
        // Refreshing an unchanged catalogue leaves Error empty and keeps the same number of items.
        await model.Refresh();
        Assert.Equal(("", before), (model.Error, model.Items.Count));
    }

    [Fact]
    public async Task PasswordChangePassesOnTheServersRefusalAndKeepsTheAcceptedPasswordInTheVault()
    {
        var model = await SignIn();
        Assert.True(await model.PasswordChangeAvailable());
        // A too-short password is refused by the server, and its own message reaches the caller as
        // a SourceException.
        Assert.Equal("Nowe hasło musi mieć od 15 do 128 znaków i różnić się od obecnego.",
            (await Assert.ThrowsAsync<SourceException>(() => model.ChangePassword(DemoPassword, "krotkie", "krotkie"))).Message);

        const string replacement = "nowe-haslo-demo-123";
        // A null result means the change was accepted. The vault then holds the new password, so a
        // remembered sign-in keeps working.
        Assert.Null(await model.ChangePassword(DemoPassword, replacement, replacement));
        Assert.Equal(replacement, vault.Values["account-password-" + Id(Demo)]);
    }

    [Fact]
    public async Task PlatformSecretStoreFailsWithItsMessageWhenSecretToolCannotWork()
    {
        // Here secret-tool either is missing (the store is unavailable) or cannot reach a session bus.
        var store = new PlatformSecretStore(folder);
        // A failing store reads as null, while Write throws. The message of the throw depends on
        // whether secret-tool is Available.
        Assert.Null(await store.Read("account-password-x"));
        var message = (await Assert.ThrowsAsync<SourceException>(() => store.Write("account-password-x", "tajne"))).Message;
        Assert.Equal(store.Available ? "Nie udało się zapisać danych w systemowym magazynie haseł." : "Magazyn haseł systemu jest niedostępny.", message);

        // Sign-in still works: the account is not remembered, the cache is off, and the warning points to the log.
        var model = await SignIn(model: Model(secrets: store));
        Assert.True(model.LoggedIn);
        // RememberAccount stays on only when the store reports itself available, yet no account is
        // saved because the write fails. With no catalogue key, the cache folder is never created.
        Assert.Equal(store.Available, model.RememberAccount);
        Assert.False(Directory.Exists(Path.Combine(folder, "cache")));
        Assert.Empty(model.SavedAccounts);
        if (store.Available)
        {
            Assert.StartsWith("Nie udało się zapisać zmian w zapamiętanych kontach", model.Error);
            // The log line names the component in brackets followed by the full exception type.
            Assert.Contains("[AccountStore] MineLin.Core.SourceException", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineLin", "logs", "errors.log")));
        }
    }

    [Fact]
    public async Task AnAccountListThatCannotBeWrittenHoldsForTheSessionAndWarns()
    {
        var model = await SignIn();
        // The list is written beside itself and moved over; a folder in the way makes the write fail.
        Directory.CreateDirectory(Path.Combine(folder, "accounts.json.tmp"));
        model.RenameSavedAccount(model.SavedAccounts[0], "Praca");
        Assert.StartsWith("Nie udało się zapisać zmian w zapamiętanych kontach", model.Error);
        // The in-memory list keeps the new name for this session.
        Assert.Equal("Praca", model.SavedAccounts[0].Name);
        // A fresh model reading accounts.json still sees the old name, because the write failed.
        Assert.Equal(Demo, Model().SavedAccounts[0].Name);
    }

    [Fact]
    public void AnUnexpectedErrorIsLoggedWithoutAddressesAndShown()
    {
        var model = Model();
        // The message holds a full URL. The log must show <adres> in its place and nothing of its
        // path.
        model.Unexpected(new InvalidOperationException("GET http://127.0.0.1:1/live/demo/tajne-haslo/7.ts"));
        Assert.StartsWith("Wystąpił nieoczekiwany błąd.", model.Error);
        var log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineLin", "logs", "errors.log"));
        Assert.Contains("[UI] System.InvalidOperationException: GET <adres>", log);
        Assert.DoesNotContain("tajne-haslo", log);
    }
}
