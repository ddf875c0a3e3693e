/*
 * Describes one J2534 pass-thru device by name, vendor, DLL and IsScanmatik flag.
 */
namespace LorleVo.Services.J2534
{
    /// <summary>
    /// Record equality compares all four values, so identical entries count as equal.
    /// </summary>
    public sealed record J2534Device(string Name, string Vendor, string Dll, bool IsScanmatik);
}
