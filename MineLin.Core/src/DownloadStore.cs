/*
 * Keeps a per-identity list of video downloads in a JSON manifest beside the files and starts one
 * background transfer per enqueued item. Rows are immutable records that are swapped out under the
 * gate lock and saved after each change, and Changed is raised once the lock is released. Enqueue
 * registers a cancellation source and a task per row id. Pause and Dispose cancel through that
 * source, and Remove and Shutdown also wait on the task. A transfer writes to a ".part" file, and
 * a completed download lives under the plain name.
 */
using System.Text.Json;

namespace MineLin.Core;

/// <summary>
/// A new row starts Paused with zero byte counts and no ETag.
/// </summary>
public sealed record SavedDownload(
    string Id,
    Entry Entry,
    string Extension,
    DownloadState State = DownloadState.Paused,
    long Bytes = 0,
    long Total = 0,
    string? ETag = null,
    string Message = "")
{
    /// <summary>
    /// Paused and any other unlisted state fall through to the last label.
    /// </summary>
    public string Label => State switch
    {
        DownloadState.Completed => "Gotowe · offline",
        DownloadState.Queued => "W kolejce",
        DownloadState.Running => "Pobieranie",
        DownloadState.Failed => "Pobieranie nie powiodło się",
        _ => "Wstrzymano",
    };

    /// <summary>
    /// Integer division by 1048576 truncates, so 3,000,000 of 10,485,760 bytes shows as "2 / 10
    /// MB".
    /// </summary>
    public string Progress => Total > 0 ? $"{Bytes / 1048576:N0} / {Total / 1048576:N0} MB" : $"{Bytes / 1048576:N0} MB";

    public override string ToString() => Entry.Title;
}

public sealed partial class DownloadStore : IDisposable
{
    /// <summary>
    /// Lower-case names only; FileExtension lower-cases the URL's extension before the check, and
    /// Valid checks stored rows against the same set.
    /// </summary>
    private static readonly HashSet<string> Extensions = new()
    {
        "mp4", "mkv", "webm", "m4v", "avi", "mov",
    };

    private readonly string root;
    private readonly string manifest;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    /// <summary>
    /// Guards rows, active, tasks and disposed; it is also taken by Update, Save callers and
    /// Remove.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim transfer = new(1, 1);
    private readonly Dictionary<string, CancellationTokenSource> active = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task> tasks = new(StringComparer.Ordinal);
    private IReadOnlyList<SavedDownload> rows = [];
    private bool disposed;

    public event Action? Changed;

    public Func<Task<bool>>? TransferAllowed { get; set; }

    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<SavedDownload> Rows { get { lock (gate) return rows.ToArray(); } }
    public bool Busy { get { lock (gate) return active.Count > 0; } }

    public DownloadStore(string directory, string identity, HttpClient? http = null)
    {
        root = Path.Combine(directory, "downloads", identity);
        Directory.CreateDirectory(root);
        manifest = Path.Combine(root, "items.json");
        ownsHttp = http is null;
        // The default client gets no timeout, so a long file is not cut off by HttpClient's
        // 100-second default.
        this.http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            if (File.Exists(manifest))
            {
                // On load, invalid rows are dropped and at most 200 are kept. Queued and Running
                // rows become Paused because no transfer exists yet. A read or parse error leaves
                // the list empty.
                rows = (JsonSerializer.Deserialize<SavedDownload[]>(File.ReadAllText(manifest)) ?? [])
                    .Where(Valid).Take(200)
                    .Select(row => row.State is DownloadState.Queued or DownloadState.Running
                        ? row with { State = DownloadState.Paused }
                        : row).ToArray();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// The "N" format allows only 32 hex digits, so a file name built from Id and Extension stays
    /// inside root.
    /// </summary>
    private static bool Valid(SavedDownload row) => Guid.TryParseExact(row.Id, "N", out _)
        && Extensions.Contains(row.Extension)
        && row.Entry.Section != Section.Live;

    public static bool HasLocalFiles(string directory, string identity)
    {
        var manifest = Path.Combine(directory, "downloads", identity, "items.json");
        // A manifest over 4 MiB counts as having no local files and is not loaded.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 4 * 1024 * 1024) return false;
        using var store = new DownloadStore(directory, identity);
        return store.Rows.Any(row => Valid(row) && row.State == DownloadState.Completed && File.Exists(store.PathFor(row, true)));
    }

    public static string FileExtension(Entry entry)
    {
        if (entry.Section == Section.Live || entry.IsSeries)
        {
            throw new SourceException("Pobieranie jest dostępne dla filmów i pojedynczych odcinków.", SourceError.Other);
        }

        if (!System.Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new SourceException("Nieprawidłowy adres materiału.", SourceError.Other);
        }

        var extension = Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant();
        if (!Extensions.Contains(extension))
        {
            throw new SourceException("Źródło nie udostępnia tego materiału jako pliku do pobrania. Manifesty HLS i DASH nie są plikami filmu.", SourceError.Other);
        }

        return extension;
    }

    private string PathFor(SavedDownload row, bool complete = false) =>
        Path.Combine(root, row.Id + "." + row.Extension + (complete ? "" : ".part"));

    public SavedDownload Enqueue(Entry entry)
    {
        var extension = FileExtension(entry);
        SavedDownload item;
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(DownloadStore));
            var existing = rows.FirstOrDefault(row => row.Entry.Key == entry.Key);
            if (existing is not null)
            {
                // A finished row whose file still exists, or a row already transferring, is
                // returned without starting anything.
                if (existing.State == DownloadState.Completed && File.Exists(PathFor(existing, true)) || active.ContainsKey(existing.Id))
                {
                    return existing;
                }
                item = existing;
            }
            else
            {
                if (rows.Count >= 200) throw new SourceException("Lista pobrań jest pełna. Usuń niepotrzebne pozycje.", SourceError.Other);
                // Url, Poster and Plot are blanked in the stored copy; the source address reaches
                // the transfer only through Run's argument.
                item = new SavedDownload(Guid.NewGuid().ToString("N"), entry with { Url = "", Poster = "", Plot = "" }, extension);
                rows = rows.Append(item).ToArray();
            }
            // The source and task are registered under the same lock, so Pause, Remove and
            // Shutdown cannot miss a starting transfer.
            var source = new CancellationTokenSource();
            active[item.Id] = source;
            Update(item with { State = DownloadState.Queued, Message = "" }, false);
            tasks[item.Id] = Run(item, entry.Url, source);
        }
        Changed?.Invoke();
        return item;
    }

    private void Update(SavedDownload row, bool raise = true)
    {
        lock (gate)
        {
            // Replaces by Id only; a row whose Id is absent is not added.
            rows = rows.Select(x => x.Id == row.Id ? row : x).ToArray();
            Save();
        }
        // The event is raised outside the lock so handlers can read Rows without blocking
        // transfers; Enqueue, which holds the lock, raises it after leaving.
        if (raise) Changed?.Invoke();
    }

    private void Save()
    {
        try
        {
            // The manifest is written to a temporary file and then moved over the old one. An
            // interrupted write therefore leaves the previous manifest intact. Write errors keep
            // only the in-memory list.
            File.WriteAllText(manifest + ".tmp", JsonSerializer.Serialize(rows));
            File.Move(manifest + ".tmp", manifest, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Pause(string id)
    {
        // Only signals cancellation; the row's state is not changed here.
        lock (gate) if (active.TryGetValue(id, out var source)) source.Cancel();
    }

    public async Task Remove(string id)
    {
        Task? task;
        SavedDownload? row;
        lock (gate)
        {
            // Pause re-enters gate, which Monitor allows on the same thread.
            Pause(id);
            tasks.TryGetValue(id, out task);
            row = rows.FirstOrDefault(x => x.Id == id);
        }
        // Waiting for the task first lets the transfer stop before its files are deleted.
        if (task is not null) await task.ConfigureAwait(false);
        if (row is null)
        {
            return;
        }
        // An invalid row keeps its entry and its files are left untouched.
        if (!Valid(row))
        {
            return;
        }
        // Both the partial and the complete file are deleted; File.Delete does not throw when a
        // file is missing.
        File.Delete(PathFor(row));
        File.Delete(PathFor(row, true));
        lock (gate)
        {
            rows = rows.Where(x => x.Id != id).ToArray();
            Save();
        }
        Changed?.Invoke();
    }

    public Entry Offline(string id)
    {
        var row = Rows.FirstOrDefault(x => x.Id == id && x.State == DownloadState.Completed);
        if (row is null || !Valid(row) || !File.Exists(PathFor(row, true))) throw new SourceException("Plik został usunięty z urządzenia. Pobierz materiał ponownie.", SourceError.Other);
        // The returned entry plays from the local file through a file URI.
        return row.Entry with { Url = new System.Uri(PathFor(row, true)).AbsoluteUri };
    }

    public async Task Export(string id, Stream destination, CancellationToken token = default)
    {
        // The destination stream is left open for the caller.
        await using var source = new FileStream(new System.Uri(Offline(id).Url).LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        await source.CopyToAsync(destination, token).ConfigureAwait(false);
    }

    public async Task Shutdown()
    {
        Task[] work;
        lock (gate)
        {
            // Setting disposed makes later Enqueue calls throw ObjectDisposedException.
            disposed = true;
            foreach (var source in active.Values.ToArray()) source.Cancel();
            work = tasks.Values.ToArray();
        }
        // Shutdown waits for every transfer to stop; Dispose only cancels them and then disposes
        // the client, when the store created it.
        await Task.WhenAll(work).ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            foreach (var source in active.Values.ToArray()) source.Cancel();
        }
        // A client passed in by the caller is not disposed.
        if (ownsHttp) http.Dispose();
    }
}
