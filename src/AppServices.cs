/*
 * Builds one shared set of services for the shell. The paths object comes first because the
 * settings, licence and job stores are all constructed from it.
 */
using LorleVo.Services;
using LorleVo.Services.J2534;

namespace LorleVo;

/// <summary>Shared services for the WPF shell.</summary>
public sealed class AppServices
{
    public AppServices()
    {
        Paths = new AppPaths();
        Settings = new SettingsStore(Paths);
        Licence = new LicenceService(Paths);
        // The job store is given the settings store, so Settings must be built before it.
        Jobs = new JobStore(Paths, Settings);
        J2534 = new J2534Stub();
        Updater = new DeskUpdater();
    }

    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public LicenceService Licence { get; }
    public JobStore Jobs { get; }
    public J2534Stub J2534 { get; }
    public DeskUpdater Updater { get; }

    /// <summary>
    /// Loads and evaluates the licence afresh on every call, with no cached result.
    /// </summary>
    public LicenceStatus CurrentLicence() => Licence.Evaluate(Licence.Load());
}
