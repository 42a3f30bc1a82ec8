/*
 * Keeps string secrets per key in the operating system's secret facility, and each of Read, Write
 * and Delete branches on the running OS. On Windows each secret is a DPAPI-protected file under a
 * "secrets" folder in the given directory, named from the key's SHA-256. Newer files carry a
 * four-byte header and are protected with a 32-byte random entropy value that every key shares; it
 * is created on the first write and cached under a lock. On macOS values are generic passwords in
 * the keychain, and on Linux the secret-tool command stores them.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MineLin.Core;

namespace MineLin.Desktop;

public sealed class PlatformSecretStore(string directory) : ISecretStore
{
    /// <summary>
    /// Used both as the keychain service name and as the secret-tool "application" attribute, so
    /// items from this class can be told apart from other items.
    /// </summary>
    const string Service = "pl.minelin.desktop";
    /// <summary>
    /// Marks a Windows file as protected with the shared entropy. Files without this prefix are
    /// decrypted with no entropy.
    /// </summary>
    static ReadOnlySpan<byte> Magic => "JTD2"u8;
    const string Security = "/System/Library/Frameworks/Security.framework/Security";
    readonly Lock entropyGate = new();
    /// <summary>
    /// Cached after the first load or creation; entropyGate serializes that work so concurrent
    /// callers get one value.
    /// </summary>
    byte[]? entropy;

    /// <summary>
    /// Linux counts only when secret-tool exists at that fixed path; any other OS reports false.
    /// </summary>
    public bool Available => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() && File.Exists("/usr/bin/secret-tool");
    /// <summary>
    /// Hashing gives every key a fixed 64-character hex name, whatever characters the key holds,
    /// and keeps the key text out of the file name.
    /// </summary>
    internal string FileFor(string key) => Path.Combine(directory, "secrets", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");
    internal string EntropyFile => Path.Combine(directory, "secrets", "entropy.bin");
    /// <summary>
    /// Returns the cached value if there is one, or else the saved file, which must hold exactly 32
    /// bytes or it throws. With no file it returns null when create is false, or else it makes a
    /// new value.
    /// </summary>
    byte[]? Entropy(bool create)
    {
        using var _ = entropyGate.EnterScope();
        if (entropy is not null) return entropy;
        if (File.Exists(EntropyFile))
        {
            var saved = File.ReadAllBytes(EntropyFile);
            return saved.Length == 32 ? entropy = saved : throw new CryptographicException("Invalid secret store entropy.");
        }
        if (!create) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(EntropyFile)!);
        var bytes = RandomNumberGenerator.GetBytes(32);
        // The temporary name includes the process id, and Move does not overwrite. If another
        // process created the entropy file first, Move throws, and the existing file is adopted
        // instead, so all writers end up with one entropy value.
        var temporary = EntropyFile + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        try
        {
            File.Move(temporary, EntropyFile);
        }
        catch (IOException) when (File.Exists(EntropyFile))
        {
            File.Delete(temporary);
            return Entropy(false);
        }
        return entropy = bytes;
    }

    public async Task<string?> Read(string key)
    {
        // Read reports an unavailable store as a missing value, while Write throws.
        if (!Available) return null;
        if (OperatingSystem.IsWindows())
        {
            var file = FileFor(key);
            if (!File.Exists(file)) return null;
            try
            {
                var bytes = await File.ReadAllBytesAsync(file);
                if (!bytes.AsSpan().StartsWith(Magic)) return Encoding.UTF8.GetString(Protect(bytes, false));
                var saved = Entropy(false);
                // A file with the header cannot be decrypted without the entropy file, so a
                // missing entropy file yields null.
                return saved is null ? null : Encoding.UTF8.GetString(Protect(bytes[Magic.Length..], false, saved));
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { return null; }
        }
        if (OperatingSystem.IsMacOS()) return await Task.Run(() => MacRead(key));
        return await Linux(key, null, "lookup");
    }
    public async Task Write(string key, string value)
    {
        if (!Available) throw new SourceException("Magazyn haseł systemu jest niedostępny.");
        if (OperatingSystem.IsWindows())
        {
            var file = FileFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            byte[] encrypted;
            try
            {
                var magic = Magic;
                // Entropy(true) creates the shared entropy on the first write.
                var protectedBytes = Protect(Encoding.UTF8.GetBytes(value), true, Entropy(true)!);
                // The layout is the header followed by the DPAPI output; for example, 230
                // protected bytes give a 234-byte file.
                var buffer = new byte[magic.Length + protectedBytes.Length];
                var offset = 0;
                magic.CopyTo(buffer.AsSpan(offset, magic.Length));
                offset += magic.Length;
                protectedBytes.CopyTo(buffer.AsSpan(offset, protectedBytes.Length));
                encrypted = buffer;
            }
            catch (CryptographicException) { throw new SourceException("Nie udało się zaszyfrować danych w magazynie systemu Windows."); }
            // Writing to a side file and then replacing means an interrupted write leaves the
            // previous file intact.
            await File.WriteAllBytesAsync(file + ".tmp", encrypted);
            File.Move(file + ".tmp", file, true);
        }
        else if (OperatingSystem.IsMacOS()) await Task.Run(() => MacWrite(key, value));
        else await Linux(key, value, "store");
    }
    public async Task Delete(string key)
    {
        // Windows and macOS skip the Available check here; Linux runs secret-tool only when it is
        // present.
        if (OperatingSystem.IsWindows()) { var file = FileFor(key); if (File.Exists(file)) File.Delete(file); }
        else if (OperatingSystem.IsMacOS()) await Task.Run(() => MacDelete(key));
        else if (Available) await Linux(key, null, "clear");
    }

    /// <summary>
    /// Runs secret-tool with the action and the attributes application=Service and item=key, and
    /// passes any value on standard input. It returns standard output minus one trailing newline.
    /// </summary>
    static async Task<string?> Linux(string key, string? value, string action)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/secret-tool")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add(action);
        if (action == "store") psi.ArgumentList.Add("--label=MineLin");
        foreach (var argument in new[] { "application", Service, "item", key }) psi.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(psi) ?? throw new SourceException("Nie można otworzyć systemowego magazynu haseł.");
        if (value is not null) await process.StandardInput.WriteAsync(value);
        // Closing standard input marks the end of the secret; for lookup and clear nothing is
        // written first.
        process.StandardInput.Close();
        // Both streams are drained before waiting, so the child cannot stall on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A locked keyring may wait for the user indefinitely; after 30 seconds the process is
        // killed and an error is thrown.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { process.Kill(); throw new SourceException("Magazyn haseł nie odpowiedział. Odblokuj go w ustawieniach systemu."); }
        await error;
        // A failed lookup means no stored item and returns null; a failed store or clear throws.
        if (process.ExitCode != 0) return action == "lookup" ? null : throw new SourceException("Nie udało się zapisać danych w systemowym magazynie haseł.");
        var result = await output;
        // Only one newline is removed: "abc\n" becomes "abc", and "abc\n\n" becomes "abc\n".
        return result.EndsWith('\n') ? result[..^1] : result;
    }

    /// <summary>
    /// Copies the input, and any entropy, into unmanaged blobs, then calls the protect or unprotect
    /// overload that matches whether entropy is given. It returns a managed copy of the output and
    /// frees every buffer on all paths.
    /// </summary>
    internal static byte[] Protect(byte[] bytes, bool encrypt, byte[]? entropy = null)
    {
        // Math.Max(1, …) keeps empty input on a real allocation, while Length stays 0.
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
        var entropyBlob = new Blob { Length = entropy?.Length ?? 0, Data = entropy is null ? 0 : Marshal.AllocHGlobal(entropy.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            if (entropy is not null) Marshal.Copy(entropy, 0, entropyBlob.Data, entropy.Length);
            Blob output;
            var ok = entropy is null
                ? (encrypt ? CryptProtectData(ref input, "MineLin", 0, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output))
                : (encrypt ? CryptProtectData(ref input, "MineLin", ref entropyBlob, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, ref entropyBlob, 0, 0, 1, out output));
            // Any API failure becomes a CryptographicException, which the callers catch.
            if (!ok) throw new CryptographicException("System secret store operation failed.");
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            // The entropy blob is allocated only when entropy was passed.
            if (entropyBlob.Data != IntPtr.Zero) Marshal.FreeHGlobal(entropyBlob.Data);
        }
    }
    /// <summary>
    /// Mirrors the native blob: a 32-bit length followed by a data pointer.
    /// </summary>
    struct Blob { public int Length; public nint Data; }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("kernel32.dll")] static extern nint LocalFree(nint memory);

    [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
    static extern int SecKeychainFindGenericPassword(nint keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account, out uint passwordLength, out nint password, out nint item);
    [DllImport(Security, EntryPoint = "SecKeychainAddGenericPassword")]
    static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account, uint passwordLength, byte[] password, out nint item);
    [DllImport(Security, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    static extern int SecKeychainItemModifyAttributesAndData(nint item, nint attributes, uint length, byte[] data);
    [DllImport(Security, EntryPoint = "SecKeychainItemFreeContent")]
    static extern int SecKeychainItemFreeContent(nint attributes, nint data);
    [DllImport(Security, EntryPoint = "SecKeychainItemDelete")]
    static extern int SecKeychainItemDelete(nint item);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    static extern void CFRelease(nint item);

    /// <summary>
    /// Looks up the service and key pair and returns the status, the item reference and a copy of
    /// the password. On a nonzero status the item is 0 and the password is empty. Callers own a
    /// nonzero item and must CFRelease it.
    /// </summary>
    static (int Status, nint Item, byte[] Password) MacFind(string key)
    {
        var service = Encoding.UTF8.GetBytes(Service);
        var account = Encoding.UTF8.GetBytes(key);
        var status = SecKeychainFindGenericPassword(0, (uint)service.Length, service, (uint)account.Length, account, out var length, out var password, out var item);
        if (status != 0) return (status, 0, []);
        try
        {
            var bytes = new byte[(int)length];
            Marshal.Copy(password, bytes, 0, bytes.Length);
            return (status, item, bytes);
        }
        finally { SecKeychainItemFreeContent(0, password); }
    }
    /// <summary>
    /// Any nonzero status, not found included, yields null; the item is released at once because
    /// only the password is needed.
    /// </summary>
    static string? MacRead(string key) { var result = MacFind(key); if (result.Item != 0) CFRelease(result.Item); return result.Status == 0 ? Encoding.UTF8.GetString(result.Password) : null; }
    static void MacWrite(string key, string value)
    {
        var existing = MacFind(key);
        var data = Encoding.UTF8.GetBytes(value);
        int status;
        // An existing item is changed in place rather than added again, so repeated writes replace
        // the value.
        if (existing.Item != 0)
        {
            try { status = SecKeychainItemModifyAttributesAndData(existing.Item, 0, (uint)data.Length, data); }
            finally { CFRelease(existing.Item); }
        }
        else
        {
            var service = Encoding.UTF8.GetBytes(Service);
            var account = Encoding.UTF8.GetBytes(key);
            status = SecKeychainAddGenericPassword(0, (uint)service.Length, service, (uint)account.Length, account, (uint)data.Length, data, out var item);
            // The new item reference is released because only the status is checked.
            if (item != 0) CFRelease(item);
        }
        if (status != 0) throw new SourceException("Nie udało się zapisać danych w pęku kluczy macOS.");
    }
    static void MacDelete(string key)
    {
        var result = MacFind(key);
        // A missing item makes Delete a no-op, and the delete status is ignored.
        if (result.Item == 0) return;
        try { SecKeychainItemDelete(result.Item); }
        finally { CFRelease(result.Item); }
    }
}
