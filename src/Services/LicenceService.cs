using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorleVo.Models;

namespace LorleVo.Services;

/// <summary>
/// Trial and activation. A key is an ECDSA P-256 signature (base64) over
/// "&lt;machine id&gt;|&lt;email in lower case&gt;", checked against the public key below; keys are
/// issued by the seller, never made on this PC.
/// </summary>
public sealed class LicenceService
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEw7guLr/Yt9qWzsfKVGdWfxSXechuNgByzoz0DSVrwBGJ8EwpBSFnZo2HXrQGQIm7Va4OpEEfeWjVp0rWtvk60Q==";

    private readonly AppPaths _paths;

    public LicenceService(AppPaths paths) => _paths = paths;

    /// <summary>
    /// The first load on a PC starts the trial: this machine's id and first-seen now are saved at
    /// once.
    /// </summary>
    public LicenceState Load()
    {
        if (File.Exists(_paths.LicenceFile))
        {
            var saved = JsonSerializer.Deserialize<LicenceState>(File.ReadAllText(_paths.LicenceFile));
            if (saved is not null) return saved;
        }
        var state = new LicenceState { MachineId = MachineIdService.Get(), FirstSeenUtc = DateTimeOffset.UtcNow };
        Save(state);
        return state;
    }

    public LicenceStatus Evaluate(LicenceState state)
    {
        var machineId = MachineIdService.Get();
        if (state.Activated && Verifies(machineId, state.Email, state.Key))
            return new LicenceStatus { Caption = "Licensed to " + state.Email, CanUseApp = true };
        if (state.MachineId != machineId)
            return new LicenceStatus { Caption = "Trial belongs to another PC · licence key needed" };

        // Days left round up, so a trial started today shows all of TrialDays. A first-seen time
        // in the future leaves more than TrialDays and ends the trial, so no date lengthens it.
        var left = (int)Math.Ceiling(LicenceState.TrialDays - (DateTimeOffset.UtcNow - state.FirstSeenUtc).TotalDays);
        if (left > 0 && left <= LicenceState.TrialDays)
            return new LicenceStatus
            {
                Caption = $"Trial · {left} day{(left == 1 ? "" : "s")} left",
                CanUseApp = true,
                IsTrial = true
            };
        return new LicenceStatus { Caption = "Trial ended · licence key needed" };
    }

    /// <summary>
    /// Throws InvalidOperationException, changing nothing, unless the key verifies for this PC and
    /// email.
    /// </summary>
    public LicenceStatus Activate(LicenceState state, string email, string key)
    {
        if (string.IsNullOrWhiteSpace(email))
            throw new InvalidOperationException("Enter the email the licence key was issued to.");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Enter the licence key.");
        if (!Verifies(MachineIdService.Get(), email, key))
            throw new InvalidOperationException(
                "This key is not valid for this PC and email. Check both, or send the machine ID to sales@tuning-shop.example.");

        state.Activated = true;
        state.Email = email.Trim();
        state.Key = key.Trim();
        state.ActivatedUtc = DateTimeOffset.UtcNow;
        Save(state);
        return Evaluate(state);
    }

    private static bool Verifies(string machineId, string email, string key)
    {
        var signature = new byte[64];
        if (!Convert.TryFromBase64String(key.Trim(), signature, out var length)) return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        var message = Encoding.UTF8.GetBytes(machineId + "|" + email.Trim().ToLowerInvariant());
        return ecdsa.VerifyData(message, signature.AsSpan(0, length), HashAlgorithmName.SHA256);
    }

    private void Save(LicenceState state)
    {
        Directory.CreateDirectory(_paths.LocalDeskRoot);
        File.WriteAllText(_paths.LicenceFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}
