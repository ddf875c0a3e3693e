using System;
using System.IO;
using LorleVo.Models;
using SkiaSharp;

namespace LorleVo.Services.Reports;

/// <summary>
/// The shop's name and logo on reports, read from the settings on each use.
/// </summary>
public static class ShopBrand
{
    public static string Name
    {
        get
        {
            var name = new SettingsStore(new AppPaths()).Load().ShopName;
            return string.IsNullOrWhiteSpace(name) ? ShopInfo.ShopName : name.Trim();
        }
    }

    /// <summary>An empty array when no logo is set or its file is gone.</summary>
    public static byte[] LogoBytes()
    {
        var path = new SettingsStore(new AppPaths()).Load().LogoPath;
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
    }

    /// <summary>
    /// Copies a PNG or JPG 600–2400 px wide, 80–400 px tall and under 2 MB into the desk folder
    /// and returns its new path; otherwise null, with the reason in message.
    /// </summary>
    public static string? TryInstall(string path, out string message)
    {
        SKEncodedImageFormat? format;
        int w, h;
        using (var codec = SKCodec.Create(path))
        {
            format = codec?.EncodedFormat;
            (w, h) = (codec?.Info.Width ?? 0, codec?.Info.Height ?? 0);
        }
        if (format is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg))
        {
            message = "The logo must be a PNG or JPG image.";
            return null;
        }
        if (w < 600 || w > 2400 || h < 80 || h > 400)
        {
            message = $"The logo is {w} × {h} px. It must be 600–2400 px wide and 80–400 px tall, e.g. about 1000 × 180.";
            return null;
        }
        var bytes = new FileInfo(path).Length;
        if (bytes >= 2 * 1024 * 1024)
        {
            message = $"The logo is {bytes / 1048576.0:0.0} MB. It must be under 2 MB.";
            return null;
        }

        // A new name for each install, so a saved setting never points at a file replaced here
        // before its Settings are saved.
        var paths = new AppPaths();
        Directory.CreateDirectory(paths.LocalDeskRoot);
        var target = Path.Combine(paths.LocalDeskRoot,
            $"logo-{DateTime.Now:yyyyMMdd-HHmmss}{(format == SKEncodedImageFormat.Png ? ".png" : ".jpg")}");
        File.Copy(path, target, overwrite: true);
        message = "Logo installed.";
        return target;
    }
}
