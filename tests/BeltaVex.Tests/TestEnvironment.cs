using System.Runtime.CompilerServices;

namespace BeltaVex.Tests;

internal static class TestEnvironment
{
    /// <summary>AppDataPaths writes under the local data folder: the whole run uses a temporary one.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "beltavex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
