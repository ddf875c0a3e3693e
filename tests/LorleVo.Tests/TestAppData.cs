using System.Runtime.CompilerServices;

namespace LorleVo.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temp folder once for the whole run, so
/// no test touches the real desk folder.
/// </summary>
internal static class TestAppData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lorlevo-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
