namespace LorleVo.Services;

// SKELETON
public static class VehicleLookup
{
    public static string CleanVin(string? raw) => throw new NotImplementedException();
}
