/*
 * Tests the pure decoding rules behind the Live and DTCs tabs: scaling raw mode 01 reply bytes per
 * PID, and normalising and describing trouble codes.
 */
using LorleVo.Services.Dtc;
using LorleVo.Services.J2534;
using Xunit;

namespace LorleVo.Tests;

/// <summary>The WPF-free rules the Live and DTCs tabs rest on.</summary>
public class OnCarTests
{
    [Fact]
    public void DecodeMode01_ScalesLivePids_AndGivesNullForAnUnknownPid()
    {
        Assert.Equal(1726.0, J2534Session.DecodeMode01(0x0C, [0x1A, 0xF8]));  // (0x1AF8) / 4 rpm
        Assert.Equal(90.0, J2534Session.DecodeMode01(0x05, [130]));           // 130 − 40 °C
        Assert.Equal(30000.0, J2534Session.DecodeMode01(0x23, [0x0B, 0xB8])); // 3000 × 10 kPa
        Assert.Equal(630.0, J2534Session.DecodeMode01(0x78, [0x03, 0x1A, 0x2C, 0x1C, 0x20])); // mask, then 0x1A2C / 10 − 40 °C
        // An unknown PID gives null rather than a number or an exception.
        Assert.Null(J2534Session.DecodeMode01(0xFE, [1, 2]));
    }

    [Fact]
    public void DtcCatalog_NormalisesCodeShapes_RefusesOthers_AndDescribes()
    {
        // Lower case, a missing letter and a dash all normalise to the same code.
        foreach (var raw in new[] { "p0087", "0087", "P-0087" })
            Assert.Equal("P0087", DtcCatalog.Normalise(raw));
        // A code with an unknown leading letter is refused with null.
        Assert.Null(DtcCatalog.Normalise("X1234"));
        Assert.Equal("Fuel Rail/System Pressure Too Low", DtcCatalog.Describe("p0087"));
        // A code missing from the catalogue but in the P1 range gets a generic description.
        Assert.Equal("Manufacturer specific", DtcCatalog.Describe("P1234"));
    }
}
