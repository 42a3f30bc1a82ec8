/*
 * Stores per-account values as AES-GCM encrypted, gzip-compressed JSON files in one directory,
 * using a 32-byte key kept in a secret store and created on first open when allowed. Open must
 * succeed before Read, Write or Invalidate can be called, and all of them locate files through
 * PathFor, so a value is read back with the same category and id it was written under. Read also
 * decodes an older uncompressed format, which WriteLegacy still produces. A separate record finds
 * the episodes on either side of an entry, and the matching episode in other versions of a series.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;

namespace MineLin.Core;

public sealed class EncryptedCache
{
    /// <summary>
    /// Caps the compressed payload; Read allows this plus the 32-byte header.
    /// </summary>
    public const long MaxStoredBytes = 80L * 1024 * 1024;
    private readonly string directory;
    private readonly byte[] key;
    private readonly string accountId;
    private EncryptedCache(string directory, byte[] key, string accountId)
    {
        this.directory = directory;
        this.key = key;
        this.accountId = accountId;
        Directory.CreateDirectory(directory);
    }
    /// <summary>
    /// Returns null when the store is unavailable, when no key exists and create is false, when the
    /// stored key is not 32 bytes, or on any listed exception.
    /// </summary>
    public static async Task<EncryptedCache?> Open(string directory, Account account, ISecretStore secrets, bool create = true)
    {
        if (!secrets.Available) return null;
        try
        {
            // The key name includes the account identity, so each account gets its own key.
            var name = "catalog-key-" + account.Identity;
            var value = await secrets.Read(name);
            byte[] key;
            if (value is null)
            {
                if (!create) return null;
                key = RandomNumberGenerator.GetBytes(32);
                await secrets.Write(name, Convert.ToBase64String(key));
            }
            else key = Convert.FromBase64String(value);
            return key.Length == 32 ? new(directory, key, account.Identity) : null;
        }
        // The cache is optional. A missing/locked OS keychain or an unusable
        // cache directory disables it instead of preventing playback.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or SourceException or CryptographicException) { return null; }
    }
    /// <summary>
    /// The id is hashed so any string yields a valid file name; only the first 24 hex characters
    /// (96 bits) of the SHA-256 digest are kept.
    /// </summary>
    internal string PathFor(string category, string id) => Path.Combine(directory, accountId + "-" + category + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 24) + ".cache");
    public T? Read<T>(string category, string id)
    {
        try
        {
            var file = PathFor(category, id);
            // Checking the size first avoids loading an oversized file into memory.
            if (!File.Exists(file) || new FileInfo(file).Length > MaxStoredBytes + 32) return default;
            var data = File.ReadAllBytes(file);
            if (data.Length < 32) return default;
            // Layout: 4-byte magic, 12-byte nonce at 4, 16-byte GCM tag at 16, ciphertext from 32.
            // The 32-byte minimum covers an empty payload.
            var v2 = data.AsSpan(0, 4).SequenceEqual("JTV2"u8);
            if (!v2 && !data.AsSpan(0, 4).SequenceEqual("JTV1"u8)) return default;
            // GCM ciphertext is as long as the plaintext, so a 132-byte file gives 100 plaintext
            // bytes.
            var plain = new byte[data.Length - 32];
            using var aes = new AesGcm(key, 16);
            // The JTV2 magic is authenticated as associated data, so a JTV2 file relabelled JTV1
            // fails tag verification instead of being parsed.
            if (v2) aes.Decrypt(data.AsSpan(4, 12), data.AsSpan(32), data.AsSpan(16, 16), plain, "JTV2"u8);
            else aes.Decrypt(data.AsSpan(4, 12), data.AsSpan(32), data.AsSpan(16, 16), plain);
            // The decrypted bytes are zeroed after either format is deserialized.
            try
            {
                // Pre-update caches remain readable.
                if (!v2) return JsonSerializer.Deserialize<T>(plain);
                using var ms = new MemoryStream(plain, writable: false);
                using var gz = new GZipStream(ms, CompressionMode.Decompress);
                return JsonSerializer.Deserialize<T>(gz);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        // Corrupt JTV2 gzip content is a cache miss, not a fatal error.
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException) { return default; }
    }
    public void Write<T>(string category, string id, T value)
    {
        byte[]? original = null;
        MemoryStream? rawCompressed = null;
        try
        {
            // The previous cache remains intact on failure, and no
            // partial file is ever promoted into place.
            rawCompressed = new MemoryStream();
            using (var gz = new GZipStream(rawCompressed, CompressionLevel.Fastest, leaveOpen: true))
                JsonSerializer.Serialize(gz, value);
            // An oversized value is skipped silently, and any existing file for that entry stays
            // in place.
            if (rawCompressed.Length > MaxStoredBytes) return;
            // GetBuffer can be longer than the written data, so count limits encryption to the
            // real bytes, while the finally block zeroes the whole buffer.
            original = rawCompressed.GetBuffer();
            int count = (int)rawCompressed.Length;
            var nonce = RandomNumberGenerator.GetBytes(12);
            var data = new byte[count + 32];
            "JTV2"u8.CopyTo(data);
            nonce.CopyTo(data, 4);
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, original.AsSpan(0, count), data.AsSpan(32), data.AsSpan(16, 16), "JTV2"u8);
            // Adding the thread id keeps concurrent writers on different threads from sharing a
            // temp file; the overwrite move then replaces the destination.
            string destination = PathFor(category, id), temp = destination + "." + Environment.CurrentManagedThreadId + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, destination, true);
            // Keeps only the 96 most recently written detail files for this account and deletes
            // the rest.
            if (category == "detail")
            {
                // A single browsing session must not evict the poster/table of
                // contents for titles the user meant to visit later.
                foreach (var stale in new DirectoryInfo(directory).GetFiles(accountId + "-detail-*.cache").OrderByDescending(x => x.LastWriteTimeUtc).Skip(96)) stale.Delete();
            }
            if (category == "guide")
            {
                // Each guide write deletes this account's guide files last written more than three
                // days ago.
                foreach (var stale in new DirectoryInfo(directory).GetFiles(accountId + "-guide-*.cache").Where(x => x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-3))) stale.Delete();
            }
        }
        // Cache failure is strictly non-fatal to playback/navigation.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException) { }
        finally
        {
            if (original is not null) CryptographicOperations.ZeroMemory(original);
            rawCompressed?.Dispose();
        }
    }
    /// <summary>
    /// Writes the old JTV1 layout: uncompressed JSON, no associated data, and written straight to
    /// the destination without a temp file.
    /// </summary>
    internal void WriteLegacy<T>(string category, string id, T value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = new byte[plain.Length + 32];
        "JTV1"u8.CopyTo(data);
        nonce.CopyTo(data, 4);
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, data.AsSpan(32), data.AsSpan(16, 16));
        File.WriteAllBytes(PathFor(category, id), data);
    }
    public void Invalidate(string category, string id)
    {
        // Only an IOException is swallowed here.
        try { var file = PathFor(category, id); if (File.Exists(file)) File.Delete(file); }
        catch (IOException) { }
    }
}
public sealed record EpisodePlaybackQueue(bool Known = false, Entry? Following = null, Entry? Previous = null)
{
    public static EpisodePlaybackQueue Resolve(Entry entry, IReadOnlyList<Episode> episodes)
    {
        // Known is false for non-series entries, for entries without a parent, or when the entry
        // is not among the episodes.
        if (entry.Section != Section.Series || entry.ParentId.Length == 0) return new(false, null, null);
        // Episodes are sorted by season, then number. For example, if the entry is at index 2,
        // Following is index 3 and Previous is index 1.
        var ordered = episodes.Where(e => e.Entry.ParentId == entry.ParentId).OrderBy(e => e.Season).ThenBy(e => e.Number).ToArray();
        int at = Array.FindIndex(ordered, e => e.Entry.Key == entry.Key);
        return at < 0 ? new(false, null, null)
            : new(true, at + 1 < ordered.Length ? ordered[at + 1].Entry : null,
                at > 0 ? ordered[at - 1].Entry : null);
    }
    /// <summary>
    /// Takes the first episode with the same season and number from each version, then drops
    /// repeats by Key, keeping the first.
    /// </summary>
    public static IReadOnlyList<Entry> Versions(Entry entry, IEnumerable<SeriesDetails> versions)
        => versions.SelectMany(s => s.Episodes.Where(e => e.Season == entry.Season && e.Number == entry.Episode).Take(1)).Select(e => e.Entry).DistinctBy(e => e.Key).ToArray();
}
