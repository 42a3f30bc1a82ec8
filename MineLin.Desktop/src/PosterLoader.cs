using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace MineLin.Desktop;

public sealed partial class Poster
{
  /// <summary>
  /// Memory cache first, then the disk cache, then a download in one of the four slots. A failed
  /// load leaves the placeholder in view.
  /// </summary>
  private async Task Load(string url, int generation, CancellationToken token)
  {
    if (string.IsNullOrEmpty(url))
    {
      return;
    }
    CachedImage? item;
    lock (Gate)
    {
      Cache.TryGetValue(url, out item);
    }
    if (item == null)
    {
      int epoch = cacheEpoch;
      string? file = directory == null ? null : Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png");
      Bitmap? bitmap = null;
      try
      {
        if (file != null && File.Exists(file))
        {
          bitmap = await Task.Run(() => new Bitmap(file), token);
        }
        else if (!OfflineOnly)
        {
          await Slots.WaitAsync(token);
          try
          {
            byte[] bytes = await Http.GetByteArrayAsync(url, token);
            bitmap = await Task.Run(() => new Bitmap(new MemoryStream(bytes)), token);
            // Only data that decoded is written, and nothing after ClearCache started a new epoch.
            if (file != null && epoch == cacheEpoch)
            {
              await File.WriteAllBytesAsync(file + ".tmp", bytes, token);
              File.Move(file + ".tmp", file, true);
              if (Interlocked.Increment(ref writes) % 100 == 0)
              {
                TrimDisk(directory!);
              }
            }
          }
          finally
          {
            Slots.Release();
          }
        }
      }
      catch (Exception)
      {
      }
      if (bitmap == null)
      {
        return;
      }
      lock (Gate)
      {
        if (Cache.TryGetValue(url, out item))
        {
          bitmap.Dispose();
        }
        else
        {
          // A bitmap loaded across ClearCache is not cached; its last holder disposes it.
          item = new CachedImage(bitmap) { Removed = epoch != cacheEpoch };
          if (!item.Removed)
          {
            Cache[url] = item;
          }
        }
      }
    }
    if (generation == this.generation && !token.IsCancellationRequested)
    {
      Acquire(item);
    }
    else if (item.Removed && item.References == 0)
    {
      item.Bitmap.Dispose();
    }
    lock (Gate)
    {
      TrimMemory();
    }
  }

  public static void ClearCache()
  {
    lock (Gate)
    {
      cacheEpoch++;
      foreach (CachedImage item in Cache.Values)
      {
        // Bitmaps still on screen are disposed by their last holder in Release.
        item.Removed = true;
        if (item.References == 0)
        {
          item.Bitmap.Dispose();
        }
      }
      Cache.Clear();
    }
    if (directory == null)
    {
      return;
    }
    try
    {
      foreach (string file in Directory.EnumerateFiles(directory, "*.png"))
      {
        File.Delete(file);
      }
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
    }
  }
}
