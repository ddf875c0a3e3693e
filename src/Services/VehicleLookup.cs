using System.Linq;

namespace LorleVo.Services;

public static class VehicleLookup
{
    /// <summary>Letters and digits only, upper-cased, so "jt1 23-abc" becomes "JT123ABC".</summary>
    public static string CleanVin(string? raw) =>
        new string((raw ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
