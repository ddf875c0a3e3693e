/*
 * Tests the shop logo install and the AutoGrab lookup's argument checks. Png writes a solid PNG of
 * a given size into a new folder, so that TryInstall's size rule can be tried on both sides.
 */
using LorleVo.Services;
using LorleVo.Services.Reports;
using SkiaSharp;
using Xunit;

namespace LorleVo.Tests;

public class ShopTests
{
    private static string Png(int width, int height)
    {
        var path = Path.Combine(TestAppData.NewFolder(), "logo.png");
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Navy);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void TryInstallRefusesASmallLogoAndInstallsAGoodOne()
    {
        // 300 × 60 is refused with null, and the reason gives the measured size.
        Assert.Null(ShopBrand.TryInstall(Png(300, 60), out var reason));
        Assert.Contains("300 × 60 px", reason);

        // A 1000 × 180 logo is copied into the local desk root with its width intact.
        var installed = ShopBrand.TryInstall(Png(1000, 180), out _);
        Assert.NotNull(installed);
        Assert.Equal(new AppPaths().LocalDeskRoot, Path.GetDirectoryName(installed));
        using var codec = SKCodec.Create(installed);
        Assert.Equal(1000, codec.Info.Width);
    }

    [Fact]
    public async Task AutoGrabRefusesBlankKeyAndBlankVinAndPlateBeforeAnyRequest()
    {
        // The key argument is blank, so the lookup throws before any request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AutoGrabClient.LookupAsync("JTMHV05J604123456", "", " ", "au", "WA"));
        // Here a key is given, but the VIN is blank and the plate is only a dash, and that is
        // refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AutoGrabClient.LookupAsync(" ", "-", "key", "au", "WA"));
    }
}
