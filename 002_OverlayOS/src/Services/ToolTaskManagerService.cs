/*
 * Keeps a bindable list of open tool windows and refreshes it every two seconds. A dispatcher
 * timer calls Refresh, which asks the tool window service for the current windows and builds a
 * fresh snapshot entry for each one. SyncCollection then merges the snapshot into RunningTools by
 * tool key, and UpdateExistingMetrics recomputes uptime, visibility and size on the entries that
 * remain. Icons are looked up once per tool key and cached until that key stops appearing. Call
 * Start to begin polling; EndTool and Refresh can also be called directly.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OverlayOS.Tools;
using Serilog;

namespace OverlayOS.Services;

/// <summary>
/// View model for a running tool instance displayed in the Tool Task Manager.
/// </summary>
public sealed class RunningToolInfo : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Placeholder shown until the first metrics update fills in a real value.
    /// </summary>
    private string _uptimeDisplay = "—";
    private string _windowStatus = "Running";
    private string _windowSize = "—";
    private string _toolMode = "Hosted";

    public required string ToolKey { get; init; }
    public required string DisplayName { get; init; }
    public required DateTime StartedAt { get; init; }
    public bool HasOwnWindow { get; init; }
    /// <summary>
    /// Kept so that each refresh can read the window's state and size, and so that EndTool can
    /// close it.
    /// </summary>
    public required Window Window { get; init; }
    public BitmapImage? IconSource { get; init; }

    /// <summary>
    /// Setters go through SetProperty, so bound UI updates in place when UpdateExistingMetrics
    /// writes new values to an entry that is already listed.
    /// </summary>
    public string UptimeDisplay { get => _uptimeDisplay; set => SetProperty(ref _uptimeDisplay, value); }
    public string WindowStatus { get => _windowStatus; set => SetProperty(ref _windowStatus, value); }
    public string WindowSize { get => _windowSize; set => SetProperty(ref _windowSize, value); }
    public string ToolMode { get => _toolMode; set => SetProperty(ref _toolMode, value); }
}

/// <summary>
/// Service that polls running tool windows and maintains an up-to-date list of running tools
/// with uptime, memory, and window state metrics.
/// </summary>
public sealed class ToolTaskManagerService : IDisposable
{
    private readonly ILogger _logger = Log.ForContext<ToolTaskManagerService>();
    private readonly IToolWindowService _toolWindowService;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Keys are matched case-insensitively, like the key comparisons in SyncCollection. A null
    /// value is cached as well, so a tool with no icon is not searched for again on every tick.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> _iconCache = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// Observable collection of running tools. Bind to this in the UI.
    /// </summary>
    public ObservableCollection<RunningToolInfo> RunningTools { get; } = [];

    /// <summary>
    /// Gets the working set of the current process in bytes.
    /// </summary>
    public long TotalMemoryBytes { get; private set; }

    /// <summary>
    /// Fired after each refresh tick so the UI can update.
    /// </summary>
    public event EventHandler? Refreshed;

    public ToolTaskManagerService(IToolWindowService toolWindowService)
    {
        _toolWindowService = toolWindowService;
        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it. Build
        // this service on the UI thread so that RunningTools is only changed there.
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _refreshTimer.Tick += (_, _) => Refresh();
    }

    /// <summary>
    /// Start polling for running tools.
    /// </summary>
    public void Start()
    {
        _refreshTimer.Start();
    }

    /// <summary>
    /// Stop polling.
    /// </summary>
    public void Stop()
    {
        _refreshTimer.Stop();
    }

    /// <summary>
    /// Force an immediate refresh of the running tools list and metrics.
    /// </summary>
    public void Refresh()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // This is the working set of the whole host process, not a per-tool figure.
            TotalMemoryBytes = process.WorkingSet64;

            var toolWindows = _toolWindowService.GetRunningToolWindows();
            var discovered = new List<RunningToolInfo>();
            var now = DateTime.UtcNow;

            foreach (var (toolKey, window) in toolWindows)
            {
                // Uptime counts from the first time this service saw the window, because that is
                // when the timestamp is stored.
                var startedAt = GetWindowCreationTime(window);
                var elapsed = now - startedAt;
                // Any window that is not a community tool window counts as having its own window.
                var hasOwnWindow = window is not CommunityToolWindow;
                // Community windows supply their own display name. Other windows use their title,
                // and fall back to the tool key when the title is null.
                var displayName = window is CommunityToolWindow ctw
                    ? ctw.DisplayName
                    : window is ToolWindowBase tw
                        ? tw.Title ?? toolKey
                        : window.Title ?? toolKey;

                discovered.Add(new RunningToolInfo
                {
                    ToolKey = toolKey,
                    DisplayName = displayName,
                    StartedAt = startedAt,
                    HasOwnWindow = hasOwnWindow,
                    Window = window,
                    IconSource = ResolveToolIcon(toolKey, window),
                    UptimeDisplay = FormatUptime(elapsed),
                    WindowStatus = GetWindowStatus(window),
                    WindowSize = GetWindowSize(window),
                    ToolMode = hasOwnWindow ? "Own Window" : "Hosted"
                });
            }

            // Sync collection: remove closed tools, update persisted ones, add new ones
            SyncCollection(discovered);
            // Runs after the sync so that entries kept from earlier ticks also get fresh metrics,
            // not only newly added ones.
            UpdateExistingMetrics(now);

            Refreshed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any failure is logged and dropped, so the next tick starts over and the Refreshed
            // event is skipped for this one.
            _logger.Warning(ex, "Error refreshing tool task manager");
        }
    }

    /// <summary>
    /// Attempts to close a running tool window.
    /// </summary>
    public bool EndTool(RunningToolInfo tool)
    {
        try
        {
            _logger.Information("Ending tool {ToolKey}", tool.ToolKey);
            // Returning true only means Close did not throw. The following Refresh removes the
            // entry once the service stops reporting the window.
            tool.Window.Close();
            Refresh();
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to end tool {ToolKey}", tool.ToolKey);
            return false;
        }
    }

    /// <summary>
    /// Entries are matched by tool key. An existing entry is kept, and its newly built duplicate is
    /// thrown away, so bound row objects stay the same across ticks.
    /// </summary>
    private void SyncCollection(List<RunningToolInfo> discovered)
    {
        // Remove tools that are no longer running
        for (var i = RunningTools.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so that RemoveAt does not shift indexes that are still to
            // be checked. The icon cache entry is dropped too, so a relaunched tool resolves its
            // icon again.
            if (!discovered.Any(d => d.ToolKey.Equals(RunningTools[i].ToolKey, StringComparison.OrdinalIgnoreCase)))
            {
                _iconCache.Remove(RunningTools[i].ToolKey);
                RunningTools.RemoveAt(i);
            }
        }

        // Add newly discovered tools
        foreach (var tool in discovered.Where(tool =>
                     !RunningTools.Any(r => r.ToolKey.Equals(tool.ToolKey, StringComparison.OrdinalIgnoreCase))))
        {
            // Where is evaluated lazily against the live collection. If the snapshot holds two
            // entries with the same key, only the first is added.
            RunningTools.Add(tool);
        }
    }

    private void UpdateExistingMetrics(DateTime now)
    {
        foreach (var tool in RunningTools)
        {
            var elapsed = now - tool.StartedAt;
            tool.UptimeDisplay = FormatUptime(elapsed);
            tool.WindowStatus = GetWindowStatus(tool.Window);
            tool.WindowSize = GetWindowSize(tool.Window);
        }
    }

    /// <summary>
    /// Examples: 3725 s gives "1h 2m"; 125 s gives "2m 5s"; 45 s gives "45s". Hours are truncated
    /// from TotalHours, so 25.5 h shows as "25h 30m".
    /// </summary>
    private static string FormatUptime(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
        }

        return elapsed.TotalMinutes >= 1
            ? $"{elapsed.Minutes}m {elapsed.Seconds}s"
            : $"{elapsed.Seconds}s";
    }

    private static string GetWindowStatus(Window window)
    {
        try
        {
            // A hidden window reports "Hidden" whatever its WindowState is.
            return !window.IsVisible
                ? "Hidden"
                : window.WindowState switch
                {
                    WindowState.Minimized => "Minimized",
                    WindowState.Maximized => "Maximized",
                    _ => "Running"
                };
        }
        catch
        {
            return "Unknown";
        }
    }

    private static string GetWindowSize(Window window)
    {
        try
        {
            // Actual sizes are truncated to whole device-independent units. Hidden windows show a
            // dash.
            return !window.IsVisible ? "—" : $"{(int)window.ActualWidth}×{(int)window.ActualHeight}";
        }
        catch
        {
            return "—";
        }
    }

    // Store creation time in the Window.Tag object
    private static DateTime GetWindowCreationTime(Window window)
    {
        // The first call stamps the current UTC time into Tag, and later calls return that same
        // value. A non-DateTime Tag is overwritten.
        if (window.Tag is DateTime dt)
        {
            return dt;
        }

        window.Tag = DateTime.UtcNow;
        return (DateTime)window.Tag;
    }

    private BitmapImage? ResolveToolIcon(string toolKey, Window window)
    {
        if (_iconCache.TryGetValue(toolKey, out var cached))
        {
            return cached;
        }

        // Only community tool windows have an install path to search. All other windows cache
        // null.
        var icon = window is CommunityToolWindow communityWindow
            ? TryResolveCommunityToolIcon(communityWindow.InstallPath)
            : null;
        _iconCache[toolKey] = icon;
        return icon;
    }

    private static BitmapImage? TryResolveCommunityToolIcon(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            return null;
        }

        var candidatePaths = new List<string>();
        // Paths from the manifest are tried first, then the fixed fallback names in the order
        // listed below. The first file that loads wins.
        AddManifestIconCandidates(Path.Combine(installPath, "manifest.json"), candidatePaths);

        candidatePaths.AddRange(new[]
        {
            "Assets/tool-icon-1024.png",
            "Assets/icon.png",
            "Assets/icon.ico",
            "Assets/preview.png",
            "icon.png",
            "icon.ico",
            "preview.png"
        });

        foreach (var candidatePath in candidatePaths.Where(static p => !string.IsNullOrWhiteSpace(p)))
        {
            // Forward slashes from the manifest or the fallback list are converted to the platform
            // separator before the path is joined to the install folder.
            var fullPath = Path.Combine(installPath, candidatePath.Replace('/', Path.DirectorySeparatorChar));
            var image = TryLoadBitmap(fullPath);
            if (image is not null)
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the top-level "icon" string, then "preview.static" when preview is an object. A missing
    /// file leaves the list unchanged.
    /// </summary>
    private static void AddManifestIconCandidates(string manifestPath, ICollection<string> candidatePaths)
    {
        try
        {
            if (!File.Exists(manifestPath))
            {
                return;
            }

            using var stream = File.OpenRead(manifestPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            AddStringPropertyCandidate(root, "icon", candidatePaths);
            if (root.TryGetProperty("preview", out var preview) && preview.ValueKind == JsonValueKind.Object)
            {
                AddStringPropertyCandidate(preview, "static", candidatePaths);
            }
        }
        catch
        {
            // Keep icon lookup resilient; fallback to well-known asset names.
        }
    }

    private static void AddStringPropertyCandidate(JsonElement source, string propertyName, ICollection<string> candidatePaths)
    {
        // Non-string or absent properties add nothing, and blank strings are also skipped.
        if (!source.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var value = property.GetString();
        if (!string.IsNullOrWhiteSpace(value))
        {
            candidatePaths.Add(value);
        }
    }

    private static BitmapImage? TryLoadBitmap(string fullPath)
    {
        if (!File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(fullPath, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Decoding at a width of 24 pixels keeps the image small.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 24;
            image.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            image.Freeze();
            return image;
        }
        catch
        {
            // A file that fails to decode returns null, so the caller moves on to the next
            // candidate.
            return null;
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Disposing only stops the timer; Start could restart it.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _refreshTimer.Stop();
    }
}
