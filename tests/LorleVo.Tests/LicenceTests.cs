/*
 * Tests for LicenceService: a first load with no licence file starts a fourteen-day trial, and an
 * ended trial, a first-seen time in the future or another machine's id each block use. An
 * activation key signed by a key pair other than the seller's must be refused without being saved.
 * Licence is one shared instance over the temp application-data root.
 */
using System.Security.Cryptography;
using System.Text;
using LorleVo.Models;
using LorleVo.Services;
using Xunit;

namespace LorleVo.Tests;

public class LicenceTests
{
    private static readonly LicenceService Licence = new(new AppPaths());

    [Fact]
    public void FirstLoadIsATrialWithFourteenDaysLeft()
    {
        var file = new AppPaths().LicenceFile;
        // The licence file is deleted first, so Load starts from nothing and gives a new trial.
        if (File.Exists(file)) File.Delete(file);
        var st = Licence.Evaluate(Licence.Load());
        Assert.True(st.CanUseApp);
        Assert.True(st.IsTrial);
        Assert.Contains("14 days left", st.Caption);
    }

    [Fact]
    public void EndedTrialAndAnotherMachineAreBlocked()
    {
        // First seen fifteen days ago is one day past the fourteen-day trial.
        var ended = new LicenceState { MachineId = MachineIdService.Get(), FirstSeenUtc = DateTimeOffset.UtcNow.AddDays(-15) };
        var other = new LicenceState { MachineId = "0000-0000-0000-0000", FirstSeenUtc = DateTimeOffset.UtcNow };
        Assert.False(Licence.Evaluate(ended).CanUseApp);
        Assert.False(Licence.Evaluate(other).CanUseApp);
        // A first-seen time thirty days ahead is blocked as well.
        ended.FirstSeenUtc = DateTimeOffset.UtcNow.AddDays(30);
        Assert.False(Licence.Evaluate(ended).CanUseApp);
    }

    [Fact]
    public void MadeUpKeyIsRefusedAndNothingIsSaved()
    {
        var state = Licence.Load();
        // Well-formed, over the right message, but signed by a key pair that is not the seller's.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the machine id, a bar and the email, hashed with SHA-256, so only
        // the signing key differs from a real key.
        var key = Convert.ToBase64String(other.SignData(
            Encoding.UTF8.GetBytes(MachineIdService.Get() + "|me@shop.example"), HashAlgorithmName.SHA256));

        Assert.Throws<InvalidOperationException>(() => Licence.Activate(state, "me@shop.example", key));
        // A blank email is refused even with the same key.
        Assert.Throws<InvalidOperationException>(() => Licence.Activate(state, " ", key));
        Assert.False(state.Activated);
        // Neither the in-memory state nor a fresh load from disk shows activation.
        Assert.False(Licence.Load().Activated);
    }
}
