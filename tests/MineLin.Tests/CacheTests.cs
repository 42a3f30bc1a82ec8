using MineLin.Core;
using Xunit;

namespace MineLin.Tests;

public sealed class CacheTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("minelin-cache-").FullName;
    static readonly Account Account = new("jan", "tajne");
    static readonly Entry[] Catalog = [new("1", "Film", Section.Movies, "Akcja", Year: "2019")];

    public void Dispose() => Directory.Delete(directory, true);

    sealed class Secrets(bool available = true) : ISecretStore
    {
        public readonly Dictionary<string, string> Values = [];
        public bool Available => available;
        public Task<string?> Read(string key) => Task.FromResult(Values.GetValueOrDefault(key));
        public Task Write(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public Task Delete(string key) { Values.Remove(key); return Task.CompletedTask; }
    }

    [Fact]
    public async Task RoundTripUnderTheAccountsKey()
    {
        var secrets = new Secrets();
        (await EncryptedCache.Open(directory, Account, secrets))!.Write("catalog", "Movies", Catalog);
        var cache = (await EncryptedCache.Open(directory, Account, secrets))!;
        Assert.Equal(Catalog, cache.Read<Entry[]>("catalog", "Movies"));
        Assert.Null(cache.Read<Entry[]>("catalog", "Series"));
        Assert.DoesNotContain("Film", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(directory).Single())));
        // Another key cannot open it.
        Assert.Null((await EncryptedCache.Open(directory, Account, new Secrets()))!.Read<Entry[]>("catalog", "Movies"));
        cache.Invalidate("catalog", "Movies");
        Assert.Null(cache.Read<Entry[]>("catalog", "Movies"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    [InlineData(20)]
    [InlineData(40)]
    public async Task ATamperedFileIsAMiss(int at)
    {
        var cache = (await EncryptedCache.Open(directory, Account, new Secrets()))!;
        cache.Write("catalog", "Movies", Catalog);
        var file = Directory.GetFiles(directory).Single();
        var bytes = File.ReadAllBytes(file);
        bytes[at] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(cache.Read<Entry[]>("catalog", "Movies"));
    }

    [Fact]
    public async Task NoUsableKeyMeansNoCache()
    {
        Assert.Null(await EncryptedCache.Open(directory, Account, new Secrets(available: false)));
        Assert.Null(await EncryptedCache.Open(directory, Account, new Secrets(), create: false));
        var shortKey = new Secrets();
        shortKey.Values["catalog-key-" + Account.Identity] = Convert.ToBase64String(new byte[16]);
        Assert.Null(await EncryptedCache.Open(directory, Account, shortKey));
    }
}
