using System.Diagnostics;
using System.Reflection;
using Serilog;

namespace OverlayOS.Observability;

/// <summary>
///     Logs diagnostic information about the application state at startup.
///     Includes system information, version details, and basic environment context.
/// </summary>
public static class StartupDiagnostics
{
    /// <summary>
    ///     Logs startup diagnostics including system info, version, and environment.
    /// </summary>
    public static void LogStartupInfo()
    {
        // Get version info
        var assembly = Assembly.GetExecutingAssembly();
        // This is the version of the assembly holding this class, which may differ from the
        // executable's.
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "unknown";
        
        // Get actual file version from the executable
        var exePath = Path.Combine(
            AppContext.BaseDirectory,
            Process.GetCurrentProcess().ProcessName + ".exe"
        );

        // When no file named after the process is in the base directory, such as when another host
        // process runs the app, the assembly version is used instead.
        string fileVersion;
        if (!File.Exists(exePath))
            fileVersion = assemblyVersion;
        else
            fileVersion = FileVersionInfo
                              .GetVersionInfo(exePath)
                              .FileVersion
                          ?? "unknown";

        // Get framework info
        var frameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        
        // Get OS info
        var osDescription = Environment.OSVersion.VersionString;
        var osArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        
        // Get machine info
        var machineName = Environment.MachineName;
        var processorCount = Environment.ProcessorCount;
        var is64Bit = Environment.Is64BitOperatingSystem;
        var isProcess64Bit = Environment.Is64BitProcess;
        
        // Get memory info
        var workingSet = Process.GetCurrentProcess().WorkingSet64;
        // For example, 157,286,400 bytes gives 150.0 MB.
        var workingSetMB = workingSet / 1024.0 / 1024.0;

        // Combined into one string so every field lands in a single log event.
        var systemInfo = $"Version: {assemblyVersion} (File: {fileVersion}), " +
                         $"Framework: {frameworkDescription}, " +
                         $"OS: {osDescription} ({osArchitecture}), " +
                         $"Machine: {machineName}, Processors: {processorCount}, " +
                         $"64-bit OS: {is64Bit}, 64-bit Process: {isProcess64Bit}, " +
                         $"Working Set: {workingSetMB:F1} MB";

        // Log diagnostics
        Log.Information("=== OverlayOS Tool Host Starting ===");
        Log.Information("System Info: {SystemInfo}", systemInfo);
        
        // Log user data path
        var userDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OverlayOS"
        );
        // Only the path is logged; nothing is created here.
        Log.Information("User Data Path: {DataPath}", userDataPath);
    }

    /// <summary>
    ///     Logs startup completion and overall startup time.
    /// </summary>
    /// <param name="startupTimer">The stopwatch used to measure startup time.</param>
    public static void LogStartupComplete(Stopwatch startupTimer)
    {
        // This stops the caller's stopwatch, so its Elapsed stays fixed afterwards.
        startupTimer.Stop();
        
        Log.Information("=== Startup complete in {ElapsedMs}ms ===", 
            startupTimer.ElapsedMilliseconds);
        
        // Log warning if startup was slow
        if (startupTimer.ElapsedMilliseconds > 5000)
        {
            // This uses 5000ms, a looser limit than the 2000ms target in StartupTimer.
            Log.Warning(
                "Slow startup detected ({ElapsedMs}ms). Consider investigating startup performance.",
                startupTimer.ElapsedMilliseconds
            );
        }
    }

    /// <summary>
    ///     Creates and starts a stopwatch for measuring startup time.
    /// </summary>
    /// <returns>A started Stopwatch instance.</returns>
    public static Stopwatch StartTimer()
    {
        // The stopwatch is already running when returned.
        return Stopwatch.StartNew();
    }
}
