using System.Net;
using System.Net.Http.Headers;

namespace MineLin.Core;

public sealed partial class DownloadStore
{
    /// <summary>
    /// The transfer of one row into its .part file, renamed to the finished file at the end. Runs on
    /// the thread pool, so Enqueue gets the task back while it still holds the lock.
    /// </summary>
    private Task Run(SavedDownload item, string url, CancellationTokenSource source) => Task.Run(async () =>
    {
        var token = source.Token;
        var row = item with { State = DownloadState.Queued, Message = "" };
        var entered = false;
        try
        {
            // One transfer at a time; the others wait here as Queued and can be paused meanwhile.
            await transfer.WaitAsync(token).ConfigureAwait(false);
            entered = true;
            if (TransferAllowed is { } allowed && !await allowed().ConfigureAwait(false))
            {
                Update(row = row with { State = DownloadState.Paused, Message = "Pobieranie wymaga sieci bez limitu. Wznów je po połączeniu z taką siecią." });
                return;
            }
            var part = PathFor(item);
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
            {
                // A partial file asks only for the rest. With a strong ETag the server sends the
                // whole file (200) instead when the file changed meanwhile.
                request.Headers.Range = new RangeHeaderValue(have, null);
                if (EntityTagHeaderValue.TryParse(row.ETag, out var tag) && !tag.IsWeak) request.Headers.IfRange = new RangeConditionHeaderValue(tag);
            }
            Update(row = row with { State = DownloadState.Running, Bytes = have });
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // The partial file cannot be continued; it is dropped so the next attempt starts over.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) File.Delete(part);
            if (!response.IsSuccessStatusCode) throw new SourceException($"Serwer zwrócił błąd {(int)response.StatusCode}. Spróbuj ponownie później.");
            // Only a 206 that starts where the file ends continues it; anything else is the whole
            // file from its first byte.
            if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != have) have = 0;
            var length = response.Content.Headers.ContentLength;
            Update(row = row with { Bytes = have, Total = length is > 0 ? have + length.Value : 0, ETag = response.Headers.ETag?.ToString() ?? row.ETag });
            await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            {
                var buffer = new byte[128 * 1024];
                var reported = Environment.TickCount64;
                int read;
                while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    have += read;
                    // Progress is saved at most twice a second, since every update rewrites the
                    // manifest.
                    if (Environment.TickCount64 - reported >= 500)
                    {
                        reported = Environment.TickCount64;
                        Update(row = row with { Bytes = have });
                    }
                }
            }
            if (row.Total > 0 && have < row.Total) throw new IOException("Przerwane połączenie.");
            File.Move(part, PathFor(item, true), true);
            Update(row = row with { State = DownloadState.Completed, Bytes = have, Total = have, Message = "" });
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Pause, Remove and Shutdown cancel the token; the .part file stays for a later resume.
            Update(row with { State = DownloadState.Paused, Message = "" });
        }
        catch (Exception error) when (error is SourceException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Update(row with
            {
                State = DownloadState.Failed,
                Message = error is SourceException ? error.Message : "Nie udało się pobrać pliku. Sprawdź połączenie i wolne miejsce, a potem wznów pobieranie."
            });
        }
        finally
        {
            if (entered) transfer.Release();
            lock (gate)
            {
                // Only this transfer's own registration is removed.
                if (active.TryGetValue(item.Id, out var current) && current == source)
                {
                    active.Remove(item.Id);
                    tasks.Remove(item.Id);
                }
            }
            source.Dispose();
            // Raised again so listeners reading Busy see the transfer gone.
            Changed?.Invoke();
        }
    });
}
