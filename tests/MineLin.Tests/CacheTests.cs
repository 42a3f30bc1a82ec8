/*
 * Tests EncryptedCache. Entries are written and read under an account's key from a secret store. A
 * different key or a flipped bit turns a read into a miss. Open returns null when no usable key
 * exists. Each test uses its own temp directory, which Dispose deletes.
 */
using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public sealed class CacheTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-cache-").FullName;
    static readonly Account Account = new("jan", "tajne");
    static readonly Entry[] Catalog = [new("1", "Film", Section.Movies, "Akcja", Year: "2019")];

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task RoundTripUnderTheAccountsKey()
    {
        var secrets = new MemorySecrets();
        (await EncryptedCache.Open(directory, Account, secrets))!.Write("catalog", "Movies", Catalog);
        var cache = (await EncryptedCache.Open(directory, Account, secrets))!;
        Assert.Equal(Catalog, cache.Read<Entry[]>("catalog", "Movies"));
        // A different name under the same kind misses.
        Assert.Null(cache.Read<Entry[]>("catalog", "Series"));
        Assert.DoesNotContain("Film", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(directory).Single())));
        // Another key cannot open it.
        Assert.Null((await EncryptedCache.Open(directory, Account, new MemorySecrets()))!.Read<Entry[]>("catalog", "Movies"));
        cache.Invalidate("catalog", "Movies");
        Assert.Null(cache.Read<Entry[]>("catalog", "Movies"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(20)]
    public async Task ATamperedFileIsAMiss(int at)
    {
        var cache = (await EncryptedCache.Open(directory, Account, new MemorySecrets()))!;
        cache.Write("catalog", "Movies", Catalog);
        var file = Directory.GetFiles(directory).Single();
        var bytes = File.ReadAllBytes(file);
        // Flipping a bit at byte 0 or at byte 20 must both make Read return null.
        bytes[at] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(cache.Read<Entry[]>("catalog", "Movies"));
    }

    [Fact]
    public async Task NoUsableKeyMeansNoCache()
    {
        // Open returns null when the store is unavailable, when create is false and no key is
        // stored, and when the stored key is 16 bytes instead of 32.
        Assert.Null(await EncryptedCache.Open(directory, Account, new MemorySecrets(available: false)));
        Assert.Null(await EncryptedCache.Open(directory, Account, new MemorySecrets(), create: false));
        var shortKey = new MemorySecrets();
        shortKey.Values["catalog-key-" + Account.Identity] = Convert.ToBase64String(new byte[16]);
        Assert.Null(await EncryptedCache.Open(directory, Account, shortKey));
    }
}
