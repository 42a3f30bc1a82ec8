using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace MineLin.Desktop;

/// <summary>
/// Renders a window's visual tree to a PNG file (the diagnostics run's OBVELIX_SCREENSHOT).
/// </summary>
internal static class Screenshot
{
    public static string Capture(Window window, string path)
    {
        var scale = window.RenderScaling;
        using var bitmap = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Ceiling(window.Bounds.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(window.Bounds.Height * scale))), new Vector(96 * scale, 96 * scale));
        bitmap.Render(window);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        bitmap.Save(path);
        return path;
    }
}
