using System.Text.Json;
using System.Threading.Tasks;

namespace MineLin.Core;

public enum DownloadState
{
    Paused,
    Queued,
    Running,
    Completed,
    Failed
}

/// <summary>
/// Decides recovery: retry the source or change the decoder.
/// </summary>
public enum PlaybackFault
{
    /// <summary>Source dropped; connection/credentials still work — retry.</summary>
    Transmission,
    /// <summary>Renderer cannot decode this stream — switch codec, not retry.</summary>
    Decoder
}

/// <summary>
/// Storage for secrets kept in the platform's secret vault.
/// </summary>
public interface ISecretStore
{
    /// <summary>False when no usable backend exists;
    /// callers then report that no password can be stored.</summary>
    bool Available { get; }

    /// <summary>
    /// Returns null when nothing is stored under the key.
    /// </summary>
    Task<string?> Read(string key);

    Task Write(string key, string value);

    Task Delete(string key);
}
