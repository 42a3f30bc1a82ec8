using System.IO;
using System.Text.Json;
using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// Remembered sign-ins. The list (id, login, name) and the account signed in automatically are kept
/// in accounts.json in the data directory; passwords only in the platform secret store.
/// </summary>
public sealed class AccountStore
{
    private sealed record Stored(SavedAccount[] Accounts, string? Last);
    private readonly string path;
    private readonly ISecretStore secrets;
    private Stored state = new([], null);
    /// <summary>
    /// Raised when a change could not be written to disk; it still holds for this session.
    /// </summary>
    public event Action<Exception>? StoreFailed;
    public bool CanRemember => secrets.Available;
    public IReadOnlyList<SavedAccount> Accounts => state.Accounts;
    public string? LastAccount => state.Last;

    public AccountStore(string dataDirectory, ISecretStore secrets)
    {
        this.secrets = secrets;
        path = Path.Combine(dataDirectory, "accounts.json");
        // A missing or unreadable list starts empty; the passwords stay in the secret store.
        try { if (File.Exists(path)) state = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) ?? state; }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private static string Key(string id) => "account-password-" + id;

    /// <summary>
    /// Null when no password is stored for the account.
    /// </summary>
    public async Task<Account?> Read(SavedAccount saved) =>
        await secrets.Read(Key(saved.Id)) is { } password ? new Account(saved.Username, password) : null;

    /// <summary>
    /// Stores the password, then the list entry; an empty name shows the login. Failures throw.
    /// </summary>
    public async Task Save(Account account, string name, bool activate)
    {
        await secrets.Write(Key(account.Identity), account.Password);
        var saved = new SavedAccount(account.Identity, account.Username.Trim(), Label(name, account.Username));
        Write(state with
        {
            Accounts = state.Accounts.Any(x => x.Id == saved.Id)
                ? [.. state.Accounts.Select(x => x.Id == saved.Id ? saved : x)] : [.. state.Accounts, saved],
            Last = activate ? saved.Id : state.Last
        });
    }

    public async Task Remove(SavedAccount saved)
    {
        await secrets.Delete(Key(saved.Id));
        Update(state with { Accounts = [.. state.Accounts.Where(x => x.Id != saved.Id)], Last = state.Last == saved.Id ? null : state.Last });
    }

    public void Rename(string id, string name) =>
        Update(state with { Accounts = [.. state.Accounts.Select(x => x.Id == id ? x with { Name = Label(name, x.Username) } : x)] });

    /// <summary>
    /// The account is signed in automatically at the next start.
    /// </summary>
    public void Activate(string identity) => Update(state with { Last = identity });

    public void StopAutoLogin() => Update(state with { Last = null });

    private static string Label(string name, string username) => name.Trim() is { Length: > 0 } label ? label : username.Trim();

    private void Update(Stored next)
    {
        try { Write(next); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            state = next;
            StoreFailed?.Invoke(error);
        }
    }

    private void Write(Stored next)
    {
        // Written beside the list and moved over it, so a failed write leaves the previous list.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(next));
        File.Move(path + ".tmp", path, true);
        state = next;
    }
}
