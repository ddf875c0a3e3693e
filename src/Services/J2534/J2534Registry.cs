using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace LorleVo.Services.J2534;

/// <summary>
/// Enumerates J2534 interfaces registered by <c>Registry0404InstallEng.exe</c> (and compatibles).
/// </summary>
/// <remarks>
/// Scanmatik standard devices live under
/// <c>HKLM\SOFTWARE\PassThruSupport.04.04\&lt;name&gt;</c>
/// with <c>Name</c>, <c>Vendor</c>, <c>FunctionLibrary</c>, and <c>ConfigApplication</c>.
/// </remarks>
public static class J2534Registry
{
    // PassThruSupport.04.04 is mirrored for both 32- and 64-bit host processes.
    private static readonly RegistryView[] Views =
    [
        RegistryView.Registry32,
        RegistryView.Registry64
    ];

    public static IReadOnlyList<J2534Device> ListDevices()
    {
        var list = new List<J2534Device>();
        foreach (RegistryView view in Views)
        {
            // A failure in one view skips only that view; the other view's devices are still
            // returned.
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var passThru = root.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04");
                if (passThru is null)
                    continue;

                foreach (string subKeyName in passThru.GetSubKeyNames())
                {
                    using RegistryKey? key = passThru.OpenSubKey(subKeyName);
                    if (key is null)
                        continue;

                    string name = ReadString(key, "Name");
                    // A blank Name falls back to the subkey name so every listed device has a
                    // label.
                    if (string.IsNullOrWhiteSpace(name))
                        name = subKeyName;

                    string vendor = ReadString(key, "Vendor");
                    string dll = ReadString(key, "FunctionLibrary");
                    // An entry without a FunctionLibrary has nothing to load, so it is dropped
                    // rather than listed.
                    if (string.IsNullOrWhiteSpace(dll))
                        continue;

                    // Matching runs over name, vendor, DLL path and subkey name together, so a
                    // device whose only brand hint is its DLL file name is still flagged.
                    string haystack = $"{name} {vendor} {dll} {subKeyName}".ToLowerInvariant();
                    bool scan = haystack.Contains("scanmatik") || haystack.Contains("sm3") || haystack.Contains("sm2") ||
                                haystack.Contains("sm 3") || haystack.Contains("sm 2");
                    list.Add(new J2534Device(name, vendor, dll, scan));
                }
            }
            catch
            {
                /* Ignore inaccessible WOW64 view */
            }
        }

        // De-duplicate by DLL path (Registry32 and Registry64 often mirror the same rows).
        return list
            .GroupBy(d => d.Dll, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(d =>
            {
                // Ranking: Scanmatik with "sm3" in name or DLL is 0, other Scanmatik 1, everything
                // else 2; ties sort by name, ignoring case.
                string n = (d.Name + d.Dll).ToLowerInvariant();
                // SM3 hardware lists ahead of SM2 when both point at the same library.
                if (d.IsScanmatik && n.Contains("sm3")) return 0;
                if (d.IsScanmatik) return 1;
                return 2;
            })
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Preferred interface for Viper full-duplex ISO-TP (SM3 if present, else any Scanmatik).</summary>
    public static J2534Device? PreferredScanmatik(IReadOnlyList<J2534Device>? devices = null)
    {
        // Passing a list already fetched avoids a second registry scan.
        IReadOnlyList<J2534Device> all = devices ?? ListDevices();
        // Falls back to any Scanmatik when no SM3 entry exists, and returns null when none is
        // Scanmatik at all.
        return all.FirstOrDefault(d => d.IsScanmatik &&
                                       (d.Name + d.Dll).Contains("sm3", StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(d => d.IsScanmatik);
    }

    private static string ReadString(RegistryKey key, string name)
    {
        try
        {
            // A missing value reads as null and comes back as an empty string, so callers only
            // test for blank text.
            return Convert.ToString(key.GetValue(name)) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
