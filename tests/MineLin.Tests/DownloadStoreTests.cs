/*
 * Tests DownloadStore against a LocalServer that serves one in-memory payload over loopback HTTP.
 * The server honours open-ended byte ranges and ETag/If-Range, and it stalls or breaks the first
 * transfer of names starting with slow or cut. Each test instance gets a fresh temp directory,
 * server and store, and the server logs every request as "name range condition" so tests can check
 * what the store asked for. Tests drive the store through Enqueue, Pause and Remove, then poll
 * Rows until a row reaches the expected state. DownloadErrorTests installs its own handlers to
 * reach the 416 and mid-transfer removal paths, and it loads a hand-written items.json.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

/// <summary>
/// A plain HTTP server on 127.0.0.1 for the tests; each request goes to Handle.
/// </summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Address;
    /// <summary>
    /// The default handler does nothing, so an unset server answers each request with an empty 200.
    /// </summary>
    public Func<HttpListenerContext, Task> Handle = _ => Task.CompletedTask;

    public LocalServer()
    {
        // Binding to port 0 lets the OS choose a free loopback port; the probe is stopped so
        // HttpListener can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Address);
        listener.Start();
        // The accept loop runs in the background and gives each context its own task, so a handler
        // that waits for seconds does not hold up later requests.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // A handler that returns gets its response closed and sent; one that throws
                    // gets the connection aborted, which the client sees as a broken transfer, as
                    // slow and cut rely on.
                    try { await Handle(context); context.Response.Close(); }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        });
    }

    public void Dispose() => listener.Close();
}

public sealed class DownloadStoreTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-downloads-").FullName;
    readonly LocalServer server = new();
    /// <summary>
    /// Every request as "file range if-range", in arrival order, for counting and for checking the
    /// resume request.
    /// </summary>
    readonly ConcurrentQueue<string> requests = new();
    readonly DownloadStore store;
    /// <summary>
    /// 600,000 patterned bytes, so a wrong offset or truncation changes the bytes compared in
    /// assertions; AChangedFileStartsOver replaces it.
    /// </summary>
    byte[] payload = Enumerable.Range(0, 600_000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// Sent as ETag and compared with If-Range; changing it makes a resume request be served from
    /// byte zero.
    /// </summary>
    string etag = "\"v1\"";
    /// <summary>
    /// Completed once the first slow or cut transfer has sent its first half, so tests can act
    /// while that transfer is still in flight.
    /// </summary>
    readonly TaskCompletionSource stalled = new();

    public DownloadStoreTests()
    {
        store = new DownloadStore(directory, "konto");
        server.Handle = async context =>
        {
            var (request, response) = (context.Request, context.Response);
            // The last URL segment is the file name, e.g. "slow.mp4", and the handler tells cases
            // apart by its prefix.
            string? range = request.Headers["Range"], condition = request.Headers["If-Range"], name = request.Url!.Segments[^1];
            requests.Enqueue($"{name} {range} {condition}");
            if (name.StartsWith("missing")) { response.StatusCode = 404; return; }
            // A range is honoured unless If-Range names another version.
            var from = range is not null && (condition is null || condition == etag) ? long.Parse(range[6..^1]) : 0;
            response.AddHeader("ETag", etag);
            // A start of 0 is answered as a plain 200 with the whole payload.
            if (from > 0)
            {
                response.StatusCode = 206;
                // For from = 300000 this is "bytes 300000-599999/600000".
                response.AddHeader("Content-Range", $"bytes {from}-{payload.Length - 1}/{payload.Length}");
            }
            response.ContentLength64 = payload.Length - from;
            // The count includes the request just enqueued, so only the first request per name
            // misbehaves and a later resume is served in full.
            if (requests.Count(x => x.StartsWith(name)) == 1 && (name.StartsWith("slow") || name.StartsWith("cut")))
            {
                // The first request gets half the file, then the connection stalls (slow) or breaks (cut).
                await response.OutputStream.WriteAsync(payload.AsMemory(0, 300_000));
                await response.OutputStream.FlushAsync();
                stalled.TrySetResult();
                // slow holds the connection for five seconds so the store can be paused while
                // bytes are still due; both cases then throw so LocalServer aborts the connection.
                if (name.StartsWith("slow")) await Task.Delay(5_000);
                throw new IOException();
            }
            await response.OutputStream.WriteAsync(payload.AsMemory((int)from));
        };
    }

    public void Dispose()
    {
        store.Dispose();
        server.Dispose();
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Id and title are both the name, and the URL ends in name.mp4, the segment the handler keys
    /// on.
    /// </summary>
    Entry Film(string name) => new(name, name, Section.Movies, "Akcja", Url: server.Address + "movie/jan/tajne/" + name + ".mp4");

    /// <summary>
    /// Polls 300 times at 30 ms, about nine seconds; on timeout the message carries the row's
    /// ToString.
    /// </summary>
    async Task<SavedDownload> Until(string id, DownloadState state)
    {
        for (var i = 0; i < 300; i++)
        {
            if (store.Rows.Single(x => x.Id == id) is { } row && row.State == state) return row;
            await Task.Delay(30);
        }
        throw new TimeoutException(store.Rows.Single(x => x.Id == id).ToString());
    }

    /// <summary>
    /// Waits for the first half to be sent, then 300 ms more so some of it reaches the .part file
    /// before pausing.
    /// </summary>
    async Task<SavedDownload> PauseHalfway(Entry entry)
    {
        var row = store.Enqueue(entry);
        await stalled.Task;
        await Task.Delay(300);
        store.Pause(row.Id);
        return await Until(row.Id, DownloadState.Paused);
    }

    [Fact]
    public async Task DownloadsAFileForOfflinePlay()
    {
        // A finished row reports bytes and total equal to the payload length and keeps the
        // server's ETag.
        var row = await Until(store.Enqueue(Film("film")).Id, DownloadState.Completed);
        Assert.Equal(((long)payload.Length, (long)payload.Length, "\"v1\""), (row.Bytes, row.Total, row.ETag));
        // Offline yields an entry whose Url is a file URI; LocalPath gives the saved file, which
        // must equal the payload.
        Assert.Equal(payload, File.ReadAllBytes(new Uri(store.Offline(row.Id).Url).LocalPath));
        Assert.False(store.Busy);
        // Enqueueing an entry that is already stored returns the existing row object.
        Assert.Same(store.Rows.Single(), store.Enqueue(Film("film")));
        Assert.True(DownloadStore.HasLocalFiles(directory, "konto"));
        await store.Remove(row.Id);
        Assert.Empty(store.Rows);
        // Remove leaves no finished or .part file (*.mp4*) in the account's folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(directory, "downloads", "konto"), "*.mp4*"));
        // A client handed in stays the caller's after the store is disposed.
        using var shared = new HttpClient();
        new DownloadStore(directory, "inne", shared).Dispose();
        Assert.Equal(payload, await shared.GetByteArrayAsync(Film("film").Url));
    }

    [Fact]
    public async Task OneTransferAtATimeAndAPausedFileResumesWithRange()
    {
        var slow = store.Enqueue(Film("slow"));
        await stalled.Task;
        var next = store.Enqueue(Film("next"));
        await Task.Delay(200);
        // While slow is stalled, the second download stays Queued and the server has seen a single
        // request, so only one transfer runs at a time.
        Assert.Equal(DownloadState.Queued, store.Rows.Single(x => x.Id == next.Id).State);
        Assert.Single(requests);
        // A restart finds an unfinished row paused.
        using (var reopened = new DownloadStore(directory, "konto"))
            Assert.Equal(DownloadState.Paused, reopened.Rows.Single(x => x.Id == slow.Id).State);
        await Task.Delay(300);
        // The 300 ms wait lets some bytes land in the .part file before the pause.
        store.Pause(slow.Id);
        await Until(slow.Id, DownloadState.Paused);
        // Pausing frees the transfer slot, so the queued download runs to completion.
        await Until(next.Id, DownloadState.Completed);
        var part = new FileInfo(Path.Combine(directory, "downloads", "konto", slow.Id + ".mp4.part")).Length;
        Assert.InRange(part, 1, payload.Length - 1);
        // Enqueueing the paused entry resumes it: with 300000 bytes kept, the last request would
        // be "slow.mp4 bytes=300000- \"v1\"".
        store.Enqueue(Film("slow"));
        await Until(slow.Id, DownloadState.Completed);
        Assert.Equal($"slow.mp4 bytes={part}- \"v1\"", requests.Last());
        Assert.Equal(payload, File.ReadAllBytes(new Uri(store.Offline(slow.Id).Url).LocalPath));
    }

    [Fact]
    public async Task AChangedFileStartsOver()
    {
        var row = await PauseHalfway(Film("slow"));
        (payload, etag) = (Enumerable.Reverse(payload).ToArray(), "\"v2\"");
        store.Enqueue(Film("slow"));
        Assert.Equal("\"v2\"", (await Until(row.Id, DownloadState.Completed)).ETag);
        Assert.Equal(payload, File.ReadAllBytes(new Uri(store.Offline(row.Id).Url).LocalPath));
    }

    [Fact]
    public async Task ServerErrorsAndBrokenTransfersFail()
    {
        // A 404 fails the row with a message that names the status.
        var missing = await Until(store.Enqueue(Film("missing")).Id, DownloadState.Failed);
        Assert.Contains("404", missing.Message);
        // cut breaks after half the payload; the row must end Failed, leave the store idle, and
        // refuse an offline copy.
        var cut = await Until(store.Enqueue(Film("cut")).Id, DownloadState.Failed);
        Assert.NotEmpty(cut.Message);
        Assert.False(store.Busy);
        Assert.Throws<SourceException>(() => store.Offline(cut.Id));
    }

    [Fact]
    public async Task TransferWaitsForPermission()
    {
        // With permission refused, the row pauses with a reason and no request reaches the server.
        store.TransferAllowed = () => Task.FromResult(false);
        var row = await Until(store.Enqueue(Film("film")).Id, DownloadState.Paused);
        Assert.NotEmpty(row.Message);
        Assert.Empty(requests);
    }

    [Theory]
    [InlineData("http://h/movie/1.m3u8", Section.Movies, 0)]
    [InlineData("ftp://h/movie/1.mp4", Section.Movies, 0)]
    [InlineData("http://h/live/1.mp4", Section.Live, 0)]
    [InlineData("http://h/series/1.MKV?x=1.mp4", Section.Series, 1)]
    public void OnlyFilmAndEpisodeFilesDownload(string url, Section section, int episode)
    {
        // Only the Series case with Episode 1 is accepted, giving "mkv" lowercased from the path
        // with the query ignored; the m3u8, ftp and Live cases throw.
        var entry = new Entry("1", "Film", section, "", Url: url, Episode: episode);
        if (episode == 1) Assert.Equal("mkv", DownloadStore.FileExtension(entry));
        else Assert.Throws<SourceException>(() => DownloadStore.FileExtension(entry));
    }
}

/// <summary>DownloadStore's error paths that DownloadStoreTests leaves out.</summary>
public sealed class DownloadErrorTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-download-errors-").FullName;
    readonly LocalServer server = new();

    public void Dispose() { server.Dispose(); Directory.Delete(directory, true); }

    [Fact]
    public async Task AnUnsatisfiableRangeDropsThePartAndRemovingAStalledTransferDeletesIt()
    {
        var stalled = new TaskCompletionSource();
        // Names starting with range get an immediate 416; others announce 100,000 bytes, send
        // 1,000, signal stalled and hang for five seconds.
        server.Handle = async context =>
        {
            if (context.Request.Url!.Segments[^1].StartsWith("range")) { context.Response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable; return; }
            context.Response.ContentLength64 = 100_000;
            await context.Response.OutputStream.WriteAsync(new byte[1000]);
            await context.Response.OutputStream.FlushAsync();
            stalled.TrySetResult();
            await Task.Delay(5_000);
        };
        var root = Path.Combine(directory, "downloads", "konto");
        using var store = new DownloadStore(directory, "konto");
        var entry = new Entry("range", "Film", Section.Movies, "", Url: server.Address + "range.mp4");
        var range = store.Enqueue(entry);
        // The first attempt fails on the 416 before any .part exists.
        for (var i = 0; i < 300 && store.Rows[0].State != DownloadState.Failed; i++) await Task.Delay(30);
        // The next attempt asks for the rest of its .part file; a 416 drops the file so a later one starts over.
        File.WriteAllBytes(Path.Combine(root, range.Id + ".mp4.part"), new byte[10]);
        store.Enqueue(entry);
        for (var i = 0; i < 300 && store.Rows[0].State != DownloadState.Failed; i++) await Task.Delay(30);
        Assert.Contains("416", store.Rows[0].Message);
        Assert.False(File.Exists(Path.Combine(root, range.Id + ".mp4.part")));
        // stall keeps its connection open, and the loop waits for its .part file, so Remove has to
        // stop a live transfer and delete that file.
        var stall = store.Enqueue(new Entry("stall", "Film", Section.Movies, "", Url: server.Address + "stall.mp4"));
        await stalled.Task;
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(root, stall.Id + ".mp4.part")); i++) await Task.Delay(30);
        await store.Remove(stall.Id);
        // Only the failed range row remains, and no .part file is left.
        Assert.Equal(new[] { range.Id }, store.Rows.Select(x => x.Id));
        Assert.Empty(Directory.GetFiles(root, "*.part"));
    }

    [Fact]
    public void ASavedListKeepsOnlyRowsNamingItsOwnFiles()
    {
        var root = Path.Combine(directory, "downloads", "konto");
        Directory.CreateDirectory(root);
        var film = new Entry("1", "Film", Section.Movies, "");
        var good = new SavedDownload(Guid.NewGuid().ToString("N"), film, "mp4");
        // One valid row plus three that must be dropped on load: a path-like Id, an exe extension,
        // and a Live entry.
        File.WriteAllText(Path.Combine(root, "items.json"), JsonSerializer.Serialize(new[]
        {
            good, good with { Id = "../../x" }, good with { Id = Guid.NewGuid().ToString("N"), Extension = "exe" },
            good with { Id = Guid.NewGuid().ToString("N"), Entry = film with { Section = Section.Live } },
        }));
        using var store = new DownloadStore(directory, "konto");
        Assert.Equal(new[] { good.Id }, store.Rows.Select(x => x.Id));
    }
}
