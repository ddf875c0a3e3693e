using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorleVo.Views;

/// <summary>
/// PNG captures of the desk's own windows, for support and the user guide. Each pack is a new
/// time-stamped folder under the desk folder.
/// </summary>
public static class ScreenshotPack
{
    /// <summary>Captures the Home window as 01-home.png into a new folder and returns it.</summary>
    public static string CaptureHome(Window window, string deskRoot)
    {
        var dir = Path.Combine(deskRoot, "screenshots", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(dir);
        window.UpdateLayout();
        CaptureElement(window, Path.Combine(dir, "01-home.png"));
        return dir;
    }

    /// <summary>Renders the element at its current size and screen DPI into a PNG file.</summary>
    public static void CaptureElement(FrameworkElement element, string pngPath)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        var width = (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY);
        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(pngPath);
        encoder.Save(file);
    }
}
