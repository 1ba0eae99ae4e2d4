using System.Runtime.CompilerServices;

namespace OverlayOS.Tests;

/// <summary>
/// Points the per-user folders (application data, local application data, temp) at a temporary
/// folder before any test runs, so no test touches the real user folders.
/// </summary>
internal static class TestFolders
{
    /// <summary>Gets the root of this test run's per-user folders.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "overlayos-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Root);
        foreach (var (variable, folder) in new[]
                 {
                     ("XDG_DATA_HOME", "local"), ("XDG_CONFIG_HOME", "roaming"), ("TMPDIR", "temp")
                 })
        {
            var path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(variable, path);
        }
    }

    /// <summary>Creates a new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
