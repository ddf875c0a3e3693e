using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LorleVo.Services.Logs;

/// <summary>
/// A synthetic 4th-gear wide-open road pull pair for a 3300 kg car, in the Techstream data-list
/// layout RoadRunLog reads. Speed comes from integrating a power curve through the same
/// road-load equation RoadLoad uses, so the estimate reads back sensibly. Deterministic.
/// </summary>
public static class SampleLogs
{
    private const double MassKg = 3300;
    // Road speed per engine rpm in 4th gear; e.g. 1500 rpm is about 56 km/h.
    private const double KmhPerRpm = 0.0376;
    private const double Step = 0.15;

    public static void WritePair(string dir)
    {
        Directory.CreateDirectory(dir);
        Write(Path.Combine(dir, "Factory_Road_Run-SAMPLE.csv"), 1.0);
        Write(Path.Combine(dir, "Modified_Road_Run-SAMPLE.csv"), 1.3);
    }

    /// <summary>
    /// Gain scales the torque and boost above factory; fuel, rail and EGT rise by less, inside the
    /// Light diesel rise bands.
    /// </summary>
    private static void Write(string path, double gain)
    {
        var p = new VehicleProfile { MassKg = MassKg };
        var sb = new StringBuilder();
        sb.AppendLine("Engine and ECT");
        sb.AppendLine("JTESAMPLE00003300");
        sb.AppendLine("Time,Engine Speed,Vehicle Speed,Accelerator Position,Injection Volume,MAP,Atmosphere Pressure,Target Booster Pressure,Common Rail Pressure,Target Common Rail Pressure,Exhaust Temperature B1S1,Exhaust Temperature B1S2,Coolant Temp,Intake Air,Target VN Turbo Position,PM Accumulation Ratio,DPF Differential Pressure");
        sb.AppendLine("sec,rpm,km/h,%,mm3/st,kPa,kPa,kPa,kPa,kPa,C,C,C,C,%,%,kPa");
        double t = 0, v = 1500 * KmhPerRpm / 3.6, rpm = 1500;
        while (rpm <= 3600)
        {
            // x runs 0 → 1 across the pull; torque (wheel figure at engine rpm) peaks near 2200.
            double x = (rpm - 1500) / 2100;
            double tq = 370 * gain * (1 - 0.5 * (x - 0.3) * (x - 0.3));
            double boost = (6 + 10 * Math.Min(1, x * 2.5)) * gain;
            double rise = 1 + (gain - 1) * 0.4;
            double[] row =
            {
                t, rpm, v * 3.6, 100, 60 * rise * tq / (370 * gain), 100.5 + boost * 6.895, 100.5,
                100.5 + (boost + 0.5) * 6.895, (70_000 + 85_000 * Math.Min(1, x * 1.6)) * rise,
                (72_000 + 85_000 * Math.Min(1, x * 1.6)) * rise, 450 + 190 * x + (gain - 1) * 200,
                420 + 180 * x + (gain - 1) * 200, 88 + 2 * x, 38 + 4 * x, 70 - 25 * x, 30, 4 + 8 * x,
            };
            sb.AppendLine(string.Join(",", row.Select(c => c.ToString("0.##", CultureInfo.InvariantCulture))));
            // Tractive force less rolling resistance and aero drag accelerates the car.
            double force = tq * rpm * 2 * Math.PI / 60 / v - p.Crr * p.MassKg * 9.81 - 0.5 * p.AirDensity * p.Cda * v * v;
            v += force / p.MassKg * Step;
            t += Step;
            rpm = v * 3.6 / KmhPerRpm;
        }
        File.WriteAllText(path, sb.ToString());
    }
}
