/*
 * Loads a factory and a modified road-run log, runs the same road-load steps on each, and packs
 * the logs, their stats and their pull index bounds into one result with init-only properties. If
 * a path has no file, that side's log and stats stay null and its indices stay zero, so callers
 * must check for null before using the indices.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LorleVo.Services.Logs;

namespace LorleVo.Services.Reports;

public sealed class OverlaySession
{
    public RoadRunLog? Factory { get; init; }
    public RoadRunLog? Modified { get; init; }
    public PullStats?  FactoryStats  { get; init; }
    public PullStats?  ModifiedStats { get; init; }
    public int FactoryI0  { get; init; }
    public int FactoryI1  { get; init; }
    public int ModifiedI0 { get; init; }
    public int ModifiedI1 { get; init; }

    public static OverlaySession Analyse(string factoryPath, string modifiedPath, double massKg)
    {
        RoadRunLog? factory  = File.Exists(factoryPath)  ? RoadRunLog.Load(factoryPath)  : null;
        RoadRunLog? modified = File.Exists(modifiedPath) ? RoadRunLog.Load(modifiedPath) : null;

        // Both runs share this one profile, so both are estimated with the same mass.
        var profile = new VehicleProfile { MassKg = massKg };

        PullStats? factoryStats  = null;
        PullStats? modifiedStats = null;
        int fi0 = 0, fi1 = 0, mi0 = 0, mi1 = 0;

        if (factory != null)
        {
            // Estimate's return is ignored and it runs first, then the bounds DetectPull returns
            // set the range that Summarise covers.
            RoadLoad.Estimate(factory, profile);
            (fi0, fi1) = RoadLoad.DetectPull(factory);
            factoryStats  = RoadLoad.Summarise(factory, fi0, fi1, "Factory");
        }
        if (modified != null)
        {
            RoadLoad.Estimate(modified, profile);
            (mi0, mi1) = RoadLoad.DetectPull(modified);
            modifiedStats = RoadLoad.Summarise(modified, mi0, mi1, "Modified");
        }

        return new OverlaySession
        {
            Factory        = factory,
            Modified       = modified,
            FactoryStats   = factoryStats,
            ModifiedStats  = modifiedStats,
            FactoryI0      = fi0,  FactoryI1  = fi1,
            ModifiedI0     = mi0,  ModifiedI1 = mi1,
        };
    }
}
