/*
 * Holds five settable vehicle parameters with default values; the class itself neither validates
 * nor uses them.
 */
namespace LorleVo.Services.Logs;

public sealed class VehicleProfile
{
    public double MassKg { get; set; } = 2000;
    public double Cda { get; set; } = 1.2;
    public double Crr { get; set; } = 0.015;
    public double DrivetrainEff { get; set; } = 0.82;
    public double AirDensity { get; set; } = 1.16;
}
