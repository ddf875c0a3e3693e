namespace LorleVo.Services.Reports;

// SKELETON
public static class ShopBrand
{
    public static string Name => throw new NotImplementedException();
    public static byte[] LogoBytes() => throw new NotImplementedException();
    public static string? TryInstall(string path, out string message) => throw new NotImplementedException();
}
