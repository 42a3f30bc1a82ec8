using System.Net;
using System.Net.Http;
using System.Text.Json;
using MineLin.Core;

namespace MineLin.Desktop;

/// <summary>
/// The source server's password change: player_api.php?action=obvelix_change_password on FrogClient.Production.
/// A GET tells whether the server takes changes; a POST form (username, password, new_password) makes one.
/// </summary>
public sealed class AccountPasswordClient : IDisposable
{
    private static readonly Uri Endpoint = new(FrogClient.Production, "player_api.php?action=obvelix_change_password");
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Any failure to ask counts as not available.</summary>
    public async Task<bool> Available()
    {
        try
        {
            using var response = await http.GetAsync(Endpoint);
            if (!response.IsSuccessStatusCode) return false;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return JsonValues.Object(document.RootElement, "available").ValueKind == JsonValueKind.True;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return false; }
    }

    public async Task Change(Account account, string current, string replacement)
    {
        using var form = new FormUrlEncodedContent([new("username", account.Username.Trim()), new("password", current), new("new_password", replacement)]);
        HttpResponseMessage response;
        try { response = await http.PostAsync(Endpoint, form); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw new SourceException("Nie udało się połączyć z Frogiem. Sprawdź połączenie z internetem.", SourceError.Network); }
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new SourceException("Serwer odrzucił dostęp. Sprawdź login i obecne hasło.", SourceError.Authentication);
            if (response.IsSuccessStatusCode) return;
            // A refused new password comes back with the server's own reason in "message".
            var message = "";
            try { using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); message = JsonValues.Text(document.RootElement, "message"); }
            catch (JsonException) { }
            throw new SourceException(JsonValues.First(message, $"Serwer zwrócił błąd {(int)response.StatusCode}. Spróbuj ponownie."));
        }
    }

    public void Dispose() => http.Dispose();
}
