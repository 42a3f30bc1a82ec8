/*
 * Shows the image at Url inside a Grid, drawn over a faint placeholder logo, and loads it only
 * while the control is both attached to the visual tree and inside the effective viewport. Start
 * cancels any earlier load, releases the held bitmap and calls Load with a fresh generation number
 * and token. Leaving the view or detaching bumps generation, cancels and releases. Bitmaps are
 * shared through the static Cache under Gate with reference counts, and a separate disk folder
 * holds png files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace MineLin.Desktop;

public sealed partial class Poster : Grid
{
  public static readonly StyledProperty<string> UrlProperty = AvaloniaProperty.Register<Poster, string>(nameof(Url), "");
  public string Url { get => GetValue(UrlProperty); set => SetValue(UrlProperty, value); }

  private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
  /// <summary>
  /// Four slots: Drain counts on this exact capacity.
  /// </summary>
  private static readonly SemaphoreSlim Slots = new SemaphoreSlim(4, 4);
  private static readonly Dictionary<string, CachedImage> Cache = new Dictionary<string, CachedImage>();
  private static readonly object Gate = new object();
  private static readonly Bitmap Placeholder = ReadPlaceholder();
  private static string directory;
  private static int writes;
  private static int cacheEpoch;
  private readonly Image image = new Image { Stretch = Stretch.UniformToFill };
  private CachedImage held;
  private CancellationTokenSource loading;
  private bool attached, inViewport;
  /// <summary>
  /// Every cancel path increments this, so a number captured by an earlier Load no longer equals
  /// the current one.
  /// </summary>
  private int generation;

  public Poster()
  {
    ClipToBounds = true;
    Background = new SolidColorBrush(Color.Parse("#1B2636"));
    Children.Add(new Image { Source = Placeholder, Width = 48, Height = 48, Opacity = .35, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
    Children.Add(image);
    EffectiveViewportChanged += (_, e) =>
    {
      // Bounds.Size at the origin is the control's own area in its local space, which is where the
      // effective viewport is expressed; only changes in visibility act below.
      bool visible = IsEffectivelyVisible && e.EffectiveViewport.Intersects(new Rect(Bounds.Size));
      if (inViewport == visible)
      {
        return;
      }
      inViewport = visible;
      if (visible && attached)
      {
        Start();
      }
      else
      {
        // This branch also runs when the control comes into view while detached, so nothing loads
        // until OnAttachedToVisualTree sees inViewport.
        generation++; loading?.Cancel(); Release();
      }
    };
  }

  private static Bitmap ReadPlaceholder()
  {
    using Stream asset = AssetLoader.Open(new Uri("avares://MineLin/Assets/obvelix-logo.png"));
    return Bitmap.DecodeToWidth(asset, 64, BitmapInterpolationMode.HighQuality);
  }

  public static bool OfflineOnly { get; set; }

  public static void ConfigureCache(string path)
  {
    // This is set before trying, so a failed create or trim leaves it null; other exception types
    // propagate.
    directory = path;
    try
    {
      Directory.CreateDirectory(path);
      TrimDisk(path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      directory = null;
    }
  }

  /// <summary>
  /// Completes once all four slots are free at the same moment, then returns them at once, so later
  /// waiters are not blocked.
  /// </summary>
  internal static async Task Drain()
  {
    int acquired = 0;
    try
    {
      while (acquired < 4)
      {
        await Slots.WaitAsync();
        acquired++;
      }
    }
    finally
    {
      if (acquired > 0)
      {
        Slots.Release(acquired);
      }
    }
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    attached = true;
    if (inViewport)
    {
      Start();
    }
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    attached = false;
    inViewport = false;
    generation++;
    loading?.Cancel();
    Release();
    base.OnDetachedFromVisualTree(e);
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == UrlProperty && attached && inViewport)
    {
      Start();
    }
  }

  private void Start()
  {
    loading?.Cancel();
    loading?.Dispose();
    loading = new CancellationTokenSource();
    Release();
    _ = Load(Url, ++generation, loading.Token);
  }

  private void Release()
  {
    image.Source = null;
    if (held == null)
    {
      return;
    }
    lock (Gate)
    {
      held.References--;
      // An evicted entry is disposed here only when the last holder lets go; TrimMemory disposes
      // only unreferenced entries itself.
      if (held.References == 0 && held.Removed)
      {
        held.Bitmap.Dispose();
      }
      held = null;
      TrimMemory();
    }
  }

  private void Acquire(CachedImage item)
  {
    lock (Gate)
    {
      item.References++;
      // Tick time orders TrimMemory's least-recently-used eviction.
      item.LastUsed = Environment.TickCount64;
      held = item;
      image.Source = item.Bitmap;
    }
  }

  private static void TrimMemory()
  {
    // Only unreferenced entries may go. With 85 cached and 10 free, the 5 oldest are dropped; with
    // only 3 free, all 3 are dropped and the cache stays above 80.
    foreach (string key in Cache.Where(x => x.Value.References == 0).OrderBy(x => x.Value.LastUsed).Take(Math.Max(0, Cache.Count - 80)).Select(x => x.Key).ToArray())
    {
      CachedImage item = Cache[key];
      Cache.Remove(key);
      item.Removed = true;
      item.Bitmap.Dispose();
    }
  }

  private static void TrimDisk(string root)
  {
    long size = 0;
    int files = 0;
    // Newest first, and size keeps counting deleted files, so once the limit is passed, every
    // older file is deleted. For example, the 2,001st newest file and all files after it are
    // removed.
    foreach (FileInfo file in new DirectoryInfo(root).EnumerateFiles("*.png").OrderByDescending(x => x.LastWriteTimeUtc))
    {
      size += file.Length;
      files++;
      if (files > 2_000 || size > 128 * 1024 * 1024)
      {
        try
        {
          file.Delete();
        }
        catch (IOException)
        {
        }
      }
    }
  }

  private sealed class CachedImage
  {
    public readonly Bitmap Bitmap;
    public int References;
    public long LastUsed;
    /// <summary>
    /// Set on eviction so that Release disposes the bitmap once References reaches zero.
    /// </summary>
    public bool Removed;

    public CachedImage(Bitmap bitmap)
    {
      Bitmap = bitmap;
      LastUsed = Environment.TickCount64;
    }
  }
}
