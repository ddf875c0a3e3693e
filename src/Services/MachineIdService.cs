using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LorleVo.Services;

/// <summary>
/// A stable id of this PC, hashed so the raw value is never shown: XXXX-XXXX-XXXX-XXXX.
/// </summary>
public static class MachineIdService
{
    public static string Get()
    {
        string? raw = null;
        if (OperatingSystem.IsWindows())
        {
            // The 64-bit view, because this x86 process would otherwise read WOW6432Node, which
            // has no MachineGuid.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string;
        }
        if (string.IsNullOrWhiteSpace(raw) && File.Exists("/etc/machine-id"))
            raw = File.ReadAllText("/etc/machine-id");
        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName;

        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim())));
        return string.Join("-", hex[..4], hex[4..8], hex[8..12], hex[12..16]);
    }
}
