/*
 * Backs the tool workshop page. It syncs and reads the tool catalog into a master list, gives each
 * item its installed, update and running state, and shows a subset picked by category tab and by
 * search text that waits 250 ms after the last keystroke. Selecting a tool starts a cancellable
 * background job that finds a local preview for it or downloads one into a temp cache. Commands
 * install, update, uninstall, launch, close and open tools, and they find installed copies by
 * scanning manifest.json files in the community tools folder. Messenger messages and tool window
 * events keep the flags current, with UI-bound changes marshalled through the WPF dispatcher.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Services;
using Serilog;

namespace OverlayOS.ViewModels;

/// <summary>
/// ViewModel for Tool Workshop page - displays available tools from catalog
/// </summary>
public partial class ToolWorkshopViewModel : ObservableObject
{
    /// <summary>
    /// Catalog data, sync and update checks, install and uninstall, and tool windows all come from
    /// these injected services.
    /// </summary>
    private readonly IToolCatalogRepository _catalogRepository;
    private readonly IWorkshopSyncService _workshopSyncService;
    private readonly IToolPackageInstaller _toolPackageInstaller;
    private readonly IToolPackageUninstaller _toolPackageUninstaller;
    private readonly IToolWindowService _toolWindowService;
    private readonly IUserNotificationService _notificationService;
    private readonly ILogger _logger = Log.ForContext<ToolWorkshopViewModel>();
    /// <summary>
    /// Used only by CachePreviewAsync for preview downloads. One instance lives as long as the view
    /// model.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Set once in the constructor to a folder under the system temp path. Downloaded previews are
    /// kept there between selections and between runs.
    /// </summary>
    private readonly string _previewCachePath;
    /// <summary>
    /// Shared by every manifest read in this class. Case-insensitive matching lets a manifest's
    /// "toolKey" or "ToolKey" bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Replaced on each search text change, so only the most recent keystroke's delay can trigger
    /// filtering.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Owns cancellation for the preview job of the current selection. SelectToolAsync cancels and
    /// replaces it each time.
    /// </summary>
    private CancellationTokenSource? _previewCacheCts;
    /// <summary>
    /// Starts at -1, so the first positive update count always notifies. Across loads with counts
    /// 2, 2, 3 the user is told at the first and the third.
    /// </summary>
    private int _lastNotifiedUpdateCount = -1;

    /// <summary>
    /// Also serves as the re-entrancy guard in LoadToolsAsync. While it is true, further loads
    /// return at once.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private FilterTab _selectedFilterTab;

    [ObservableProperty]
    private ToolWorkshopItem? _selectedTool;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _installedCount;

    /// <summary>
    /// Reflects only the filtered list, so it is false when a search or tab hides every tool even
    /// though TotalCount is positive.
    /// </summary>
    [ObservableProperty]
    private bool _hasTools;

    /// <summary>
    /// Master list of all catalog items. FilteredTools always holds a subset of these same objects,
    /// so a flag changed here also shows in the filtered view.
    /// </summary>
    private readonly ObservableCollection<ToolWorkshopItem> _allTools = new();

    public ObservableCollection<ToolWorkshopItem> Tools { get; } = new();
    
    /// <summary>
    /// Cleared and refilled by ApplyFilters on every tab change, every settled search and every
    /// load.
    /// </summary>
    public ObservableCollection<ToolWorkshopItem> FilteredTools { get; } = new();

    /// <summary>
    /// Wires the tool window events, creates the preview cache folder, builds the tabs, starts the
    /// first load without waiting for it, and subscribes to uninstall messages.
    /// </summary>
    public ToolWorkshopViewModel(
        IToolCatalogRepository catalogRepository,
        IWorkshopSyncService workshopSyncService,
        IToolPackageInstaller toolPackageInstaller,
        IToolPackageUninstaller toolPackageUninstaller,
        IToolWindowService toolWindowService,
        IUserNotificationService notificationService)
    {
        _catalogRepository = catalogRepository;
        _workshopSyncService = workshopSyncService;
        _toolPackageInstaller = toolPackageInstaller;
        _toolPackageUninstaller = toolPackageUninstaller;
        _toolWindowService = toolWindowService;
        _notificationService = notificationService;

        // Subscribe to tool window state changes
        _toolWindowService.ToolLaunched += OnToolWindowStateChanged;
        // Launch and close both go to the same handler, which recomputes every item's running
        // flag.
        _toolWindowService.ToolClosed += OnToolWindowStateChanged;

        // Set up preview cache directory in temp folder
        _previewCachePath = Path.Combine(Path.GetTempPath(), "OverlayOS", "PreviewCache");
        // CreateDirectory succeeds when the folder already exists, so every construction can call
        // it.
        Directory.CreateDirectory(_previewCachePath);

        // A null category marks the "All" tab. ApplyFilters then applies no category condition.
        FilterTabs = new ObservableCollection<FilterTab>
        {
            new FilterTab("All", null),
            new FilterTab("Productivity", ToolCategory.Productivity),
            new FilterTab("System", ToolCategory.System),
            new FilterTab("Media", ToolCategory.Media),
            new FilterTab("Utilities", ToolCategory.Utilities),
            new FilterTab("General", ToolCategory.General)
        };

        // Assigned to the backing field rather than the property, so OnSelectedFilterTabChanged
        // does not run and filter the still-empty list.
        _selectedFilterTab = FilterTabs[0];
        // Not awaited. LoadToolsAsync catches its own exceptions, and the "All" tab is already
        // selected when it first filters.
        LoadToolsAsync();
        
        // Listen for uninstall events to update button state
        WeakReferenceMessenger.Default.Register<ToolUninstalledMessage>(this, (_, msg) =>
        {
            // Messages can arrive on any thread. Invoke runs the update on the UI thread and waits
            // for it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Package ids are matched with ordinal, case-sensitive equality here, unlike the
                // case-insensitive manifest lookups further down.
                var item = _allTools.FirstOrDefault(t => t.PackageId == msg.Value);
                if (item != null)
                {
                    item.IsInstalled = false;
                    // Counted again rather than decremented, so a repeated message leaves the
                    // total correct. This view model also receives the message its own
                    // UninstallAsync sends; by then the item is already false and the count does
                    // not change.
                    InstalledCount = _allTools.Count(w => w.IsInstalled);
                }
            });
        });
    }

    public ObservableCollection<FilterTab> FilterTabs { get; }

    /// <summary>
    /// Cancels the previous preview job, clears the old selection's flags and cached path, marks
    /// the new item, and then starts caching its preview. LoadToolsAsync and ApplyFilters also call
    /// it.
    /// </summary>
    [RelayCommand]
    private async Task SelectToolAsync(ToolWorkshopItem? item)
    {
        if (item == null) return;
        
        // Cancel any pending preview cache operation
        if (_previewCacheCts != null)
        {
            // The previous job keeps its token, which is now cancelled, so its download stops at
            // the next await instead of writing a path onto the old item.
            await _previewCacheCts.CancelAsync();
            _previewCacheCts.Dispose();
        }
        _previewCacheCts = new CancellationTokenSource();
        var ct = _previewCacheCts.Token;
        
        // Clear cached preview from previous tool to stop playback
        if (SelectedTool != null)
        {
            SelectedTool.IsSelected = false;
            SelectedTool.CachedPreviewPath = null;
        }
        
        item.IsSelected = true;
        // Set before caching starts, so the details view switches at once and the preview path
        // arrives later.
        SelectedTool = item;
        
        // Cache preview media in background (fire and forget with cancellation support)
        if (!string.IsNullOrEmpty(item.AnimatedPreviewPath))
        {
            // The task is discarded. CachePreviewAsync catches every exception itself, so nothing
            // escapes unobserved.
            _ = CachePreviewAsync(item, ct);
        }
    }
    
    /// <summary>
    /// Sets CachedPreviewPath from the first source that works, in this order: a preview inside an
    /// installed copy, the catalog value used as is when it is a local path, an existing cache
    /// file, and finally an HTTP download. On any failure the path stays null.
    /// </summary>
    private async Task CachePreviewAsync(ToolWorkshopItem item, CancellationToken ct)
    {
        try
        {
            var url = item.AnimatedPreviewPath;
            _logger.Information("CachePreviewAsync: Starting for {PackageId}, URL={Url}", item.PackageId, url ?? "(null)");
            
            // Check if tool is installed - use local preview file directly
            if (item.IsInstalled)
            {
                // Checked before the URL, so an installed tool shows its bundled preview even when
                // the catalog has no preview URL.
                var localPreviewInstalled = FindLocalInstalledPreview(item.PackageId);
                if (!string.IsNullOrEmpty(localPreviewInstalled))
                {
                    _logger.Information("CachePreviewAsync: Using local installed preview: {Path}", localPreviewInstalled);
                    item.CachedPreviewPath = localPreviewInstalled;
                    return; // Skip download, use local file directly
                }
            }
            
            // Both null and empty URLs end here, once the installed lookup has been tried.
            if (string.IsNullOrEmpty(url))
            {
                _logger.Warning("CachePreviewAsync: No preview URL for {PackageId}", item.PackageId);
                return;
            }
            
            // If it's a local file path (not HTTP), use it directly
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Information("CachePreviewAsync: Using local path directly: {Path}", url);
                item.CachedPreviewPath = url;
                return;
            }
            
            // Get extension from URL
            var uri = new Uri(url);
            var urlExt = Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrEmpty(urlExt))
                urlExt = ".mp4";
            
            // Dots in the id become underscores. Package "my.tool" with a ".gif" URL caches as
            // "my_tool_preview.gif". Two URLs for one package with the same extension share one
            // cache file.
            var fileName = item.PackageId.Replace('.', '_') + "_preview" + urlExt;
            var cachePath = Path.Combine(_previewCachePath, fileName);
            
            // Check if already cached
            if (File.Exists(cachePath))
            {
                // An existing file is reused as is. Nothing here checks its age or compares it
                // with the remote file.
                item.CachedPreviewPath = cachePath;
                _logger.Information("CachePreviewAsync: Cache hit for {PackageId}: {Path}", item.PackageId, cachePath);
                return;
            }
            
            _logger.Information("CachePreviewAsync: Downloading from {Url}", url);
            // Only the download path sets this flag. The finally block clears it on every exit,
            // including the early returns above.
            item.IsLoadingPreview = true;
            
            // Download with timeout and cancellation
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source is cancelled either by a new selection or after 15 seconds. Both
            // arrive as OperationCanceledException, since HttpClient's timeout exception derives
            // from it.
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory first.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("CachePreviewAsync: Download failed for {PackageId}: {StatusCode}", item.PackageId, response.StatusCode);
                // A failed status leaves CachedPreviewPath null and writes no file.
                return;
            }
            
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            // FileMode.Create overwrites an existing file, and the final true opens the stream for
            // async I/O.
            // Written under a temporary name and moved to the cache name only once complete, so a
            // cut-off download is never taken for a cache hit.
            var partPath = cachePath + ".part";
            await using (var fileStream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                await stream.CopyToAsync(fileStream, cts.Token);
            }
            // overwrite: true lets this move replace a cache file that another download for the
            // same package finished in the meantime.
            File.Move(partPath, cachePath, overwrite: true);
            
            item.CachedPreviewPath = cachePath;
            _logger.Information("CachePreviewAsync: Downloaded and cached for {PackageId}: {Path}", item.PackageId, cachePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected whenever the user selects another tool, so it is logged
            // only at debug level.
            _logger.Debug("CachePreviewAsync: Cancelled for {PackageId}", item.PackageId);
        }
        catch (HttpRequestException ex)
        {
            _logger.Warning("CachePreviewAsync: Network error for {PackageId}: {Error}", item.PackageId, ex.Message);
            
            // Fallback: try to find any installed instance of this package to use its local preview
            var fallbackPath = FindLocalInstalledPreview(item.PackageId);
            if (!string.IsNullOrEmpty(fallbackPath))
            {
                item.CachedPreviewPath = fallbackPath;
                _logger.Information("CachePreviewAsync: Using fallback local preview: {Path}", fallbackPath);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "CachePreviewAsync: Failed for {PackageId}", item.PackageId);
        }
        finally
        {
            item.IsLoadingPreview = false;
        }
    }
    
    /// <summary>
    /// Scans the subfolders of AppData\OverlayOS\tools\Community for a manifest that mentions the
    /// package id. It returns the first preview file that exists, in the order shown, so
    /// Assets\preview.mp4 wins over a root preview.gif. It returns null when nothing is found or
    /// the scan fails.
    /// </summary>
    private string? FindLocalInstalledPreview(string packageId)
    {
        try
        {
            var communityPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OverlayOS", "tools", "Community");
            
            // A missing Community folder is the normal case when nothing is installed, so it
            // returns null without logging.
            if (!Directory.Exists(communityPath))
                return null;
            
            foreach (var dir in Directory.GetDirectories(communityPath))
            {
                var manifestPath = Path.Combine(dir, "manifest.json");
                if (!File.Exists(manifestPath)) continue;
                
                try
                {
                    var content = File.ReadAllText(manifestPath);
                    // A plain text search, not a JSON parse. It matches the quoted id in any field
                    // of the manifest, case-insensitively, and a folder whose manifest cannot be
                    // read is skipped by the empty catch.
                    if (content.Contains($"\"{packageId}\"", StringComparison.OrdinalIgnoreCase))
                    {
                        // Check for preview files
                        var previewPaths = new[]
                        {
                            Path.Combine(dir, "Assets", "preview.mp4"),
                            Path.Combine(dir, "Assets", "preview.gif"),
                            Path.Combine(dir, "preview.mp4"),
                            Path.Combine(dir, "preview.gif")
                        };
                        
                        foreach (var previewPath in previewPaths)
                        {
                            if (File.Exists(previewPath))
                                return previewPath;
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "FindLocalInstalledPreview: Error searching for {PackageId}", packageId);
        }
        
        // Reached when the folder exists but no manifest matches, or a matching tool has none of
        // the four preview files.
        return null;
    }

    /// <summary>
    /// Setting SearchText goes through OnSearchTextChanged, so the list refills after the usual 250
    /// ms delay rather than at once.
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// IncludeCancelCommand generates a matching cancel command that signals cancellationToken. The
    /// method looks up the full catalog entry, refuses a package the installer already reports as
    /// installed, and then installs while showing progress on the item.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task InstallAsync(ToolWorkshopItem? item, CancellationToken cancellationToken)
    {
        if (item == null)
            return;

        try
        {
            _logger.Information("Installing tool: {PackageId}", item.PackageId);

            // The item holds only display fields, so the installer gets a fresh catalog entry.
            var catalogEntry = await _catalogRepository.GetByPackageIdAsync(item.PackageId, cancellationToken);
            if (catalogEntry == null)
            {
                _notificationService.ShowInfo($"tool '{item.Name}' not found in catalog", "Error");
                return;
            }
            // Asks the installer again instead of trusting item.IsInstalled, which was set at load
            // time and may be out of date.
            if (await _toolPackageInstaller.IsInstalledAsync(item.PackageId, cancellationToken))
            {
                _notificationService.ShowInfo($"'{item.Name}' is already installed", "Already Installed");
                return;
            }
            item.IsInstalling = true;
            item.InstallProgress = 0;
            item.InstallStatus = "Preparing...";
            var result = await _toolPackageInstaller.InstallFromCatalogAsync(
                catalogEntry,
                (progress, status) =>
                {
                    _logger.Information("Install progress: {Progress}% - {Status}", progress, status);
                    // The installer may report from a background thread. Invoke applies each step
                    // on the UI thread and waits until it has been applied.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        item.InstallProgress = progress;
                        item.InstallStatus = status;
                    });
                },
                cancellationToken);
            // Cleared before the result is checked. The two catch blocks clear it on their own
            // paths, so no way out leaves the item stuck showing install progress.
            item.IsInstalling = false;
            if (result.IsSuccess)
            {
                _logger.Information("Successfully installed tool: {PackageId}", item.PackageId);
                _notificationService.ShowInfo($"'{item.Name}' installed successfully!", "Success");
                item.IsInstalled = true;
                // Increments instead of counting again, unlike the uninstall paths.
                InstalledCount++;
                // Tells other parts of the app, through the same messenger, that the package is
                // now installed.
                WeakReferenceMessenger.Default.Send(new ToolInstalledMessage(item.PackageId));
            }
            else
            {
                _logger.Warning("Failed to install tool: {PackageId} - {Error}", item.PackageId, result.ErrorMessage);
                _notificationService.ShowInfo($"Failed to install '{item.Name}': {result.ErrorMessage}", "Installation Failed");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("tool installation cancelled: {PackageId}", item.PackageId);
            item.IsInstalling = false;
            _notificationService.ShowInfo("Installation cancelled", "Cancelled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error installing tool: {PackageId}", item.PackageId);
            item.IsInstalling = false;
            _notificationService.ShowInfo($"Error installing '{item.Name}': {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Runs only for an installed item flagged with an update. It delegates to the sync service,
    /// and on success it marks the item current and reloads the whole catalog with a forced sync.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task UpdateAsync(ToolWorkshopItem? item, CancellationToken cancellationToken)
    {
        if (item == null || !item.IsInstalled || !item.IsUpdateAvailable)
            return;

        try
        {
            item.IsInstalling = true;
            item.InstallProgress = 0;
            item.InstallStatus = "Preparing update...";

            var result = await _workshopSyncService.UpdatePackageAsync(
                item.PackageId,
                (progress, status) =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        item.InstallProgress = progress;
                        item.InstallStatus = status;
                    });
                },
                cancellationToken);

            item.IsInstalling = false;
            if (result.IsSuccess)
            {
                item.IsUpdateAvailable = false;
                // The catalog's latest version becomes the installed one, so the item reads as
                // current until the reload replaces it.
                item.InstalledVersion = item.Version;
                _notificationService.ShowInfo($"Updated '{item.Name}' successfully.", "Update Complete");
                WeakReferenceMessenger.Default.Send(new ToolInstalledMessage(item.PackageId));
                // The reload replaces every item, including the one just updated. If a load is
                // already in progress, the guard in LoadToolsAsync skips this reload.
                await LoadToolsAsync(forceSync: true, cancellationToken: cancellationToken);
            }
            else
            {
                _notificationService.ShowInfo($"Failed to update '{item.Name}': {result.ErrorMessage}", "Update Failed");
            }
        }
        catch (OperationCanceledException)
        {
            item.IsInstalling = false;
            _notificationService.ShowInfo("Update cancelled", "Cancelled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error updating tool: {PackageId}", item.PackageId);
            item.IsInstalling = false;
            _notificationService.ShowInfo($"Error updating '{item.Name}': {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Refuses while any window of the package is open, then uninstalls with instances removed at
    /// once and user data discarded. On success it recounts and broadcasts the uninstall.
    /// </summary>
    [RelayCommand]
    private async Task UninstallAsync(ToolWorkshopItem? item)
    {
        if (item == null || !item.IsInstalled)
            return;

        // As in the Library, a tool whose window is open is not uninstalled.
        if (IsToolRunningForPackage(item.PackageId))
        {
            _notificationService.ShowInfo($"Please close all {item.Name} tool windows before uninstalling.", "Cannot Uninstall");
            return;
        }

        try
        {
            _logger.Information("Uninstalling tool from marketplace: {PackageId}", item.PackageId);

            var result = await _toolPackageUninstaller.UninstallByPackageIdAsync(
                item.PackageId,
                new ToolUninstallOptions
                {
                    RemoveInstancesImmediately = true,
                    PreserveUserData = false
                });

            if (result.IsSuccess)
            {
                item.IsInstalled = false;
                // Counted again from the master list, the same way as in the message handler.
                InstalledCount = _allTools.Count(w => w.IsInstalled);
                _notificationService.ShowInfo($"Uninstalled '{item.Name}'", "Tool Removed");
                
                // Notify sidebar to update
                WeakReferenceMessenger.Default.Send(new ToolUninstalledMessage(item.PackageId));
            }
            else
            {
                _notificationService.ShowInfo($"Failed to uninstall: {result.ErrorMessage}", "Error");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error uninstalling tool: {PackageId}", item.PackageId);
            _notificationService.ShowInfo($"Error uninstalling '{item.Name}': {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Builds the tool's web page address from the escaped package id, so "my tool" becomes
    /// "my%20tool". UseShellExecute hands the URL to the operating system, which opens it in the
    /// default browser.
    /// </summary>
    [RelayCommand]
    private void OpenPreviewPage(ToolWorkshopItem? item)
    {
        if (item == null)
            return;

        try
        {
            var previewUrl = $"https://toolhub.example/tools/{Uri.EscapeDataString(item.PackageId)}";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = previewUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open preview page for {PackageId}", item.PackageId);
        }
    }

    /// <summary>
    /// Finds the install folder, reads its manifest and opens a tool window. It stops silently,
    /// with no notification, when the folder, the manifest or its parse result is missing.
    /// </summary>
    [RelayCommand]
    private async Task LaunchToolAsync(ToolWorkshopItem? item)
    {
        if (item == null || !item.IsInstalled) return;

        try
        {
            var installPath = GetInstallPathForPackage(item.PackageId);
            if (installPath == null) return;

            var manifestPath = Path.Combine(installPath, "manifest.json");
            if (!File.Exists(manifestPath)) return;

            // The rest of this method, including the launch call that creates the window, continues
            // on the UI thread.
            var manifestContent = await File.ReadAllTextAsync(manifestPath);
            var manifest = JsonSerializer.Deserialize<ToolManifest>(manifestContent, _jsonOptions);
            if (manifest == null) return;

            // A folder "Clock" whose manifest has no ToolKey, Entry or DefaultSize launches with
            // key "Clock", entry "Clock.dll" and a 400 by 300 window.
            var toolKey = manifest.ToolKey ?? Path.GetFileName(installPath);
            var entryDll = manifest.Entry ?? $"{toolKey}.dll";
            var width = manifest.DefaultSize?.Width ?? 400;
            var height = manifest.DefaultSize?.Height ?? 300;

            await _toolWindowService.ShowCommunityToolAsync(toolKey, manifest.DisplayName ?? item.Name, installPath, entryDll, width, height);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to launch tool from marketplace: {PackageId}", item.PackageId);
            _notificationService.ShowInfo($"Failed to launch '{item.Name}': {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Resolves the tool key the same way IsToolRunningForPackage does: the manifest's ToolKey if
    /// present, otherwise the folder name. It then closes the matching window on the UI thread.
    /// </summary>
    [RelayCommand]
    private void CloseTool(ToolWorkshopItem? item)
    {
        if (item == null || !item.IsInstalled) return;

        try
        {
            var installPath = GetInstallPathForPackage(item.PackageId);
            if (installPath == null) return;

            var toolKey = Path.GetFileName(installPath);
            var manifestPath = Path.Combine(installPath, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = JsonSerializer.Deserialize<ToolManifest>(File.ReadAllText(manifestPath), _jsonOptions);
                if (manifest?.ToolKey != null) toolKey = manifest.ToolKey;
            }

            var runningWindows = _toolWindowService.GetRunningToolWindows();
            // When no window is open under that key, nothing is closed and IsRunning is left as it
            // is.
            if (runningWindows.TryGetValue(toolKey, out var window))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => window.Close());
                // Set here directly, although the ToolClosed subscription also recomputes every
                // item's running flag.
                item.IsRunning = false;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to close tool: {PackageId}", item.PackageId);
        }
    }

    /// <summary>
    /// UseShellExecute with a folder path opens it in the system's file manager. A folder that
    /// cannot be found is skipped silently.
    /// </summary>
    [RelayCommand]
    private void OpenFolder(ToolWorkshopItem? item)
    {
        if (item == null || !item.IsInstalled) return;

        try
        {
            var installPath = GetInstallPathForPackage(item.PackageId);
            if (installPath != null && Directory.Exists(installPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open folder for {PackageId}", item.PackageId);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // forceSync: true asks the sync service to run again instead of relying on recently synced
        // data. The call does nothing while a load is already in progress.
        await LoadToolsAsync(forceSync: true);
    }
    
    /// <summary>
    /// The toolKey argument is not used. Every item's running flag is recomputed instead.
    /// </summary>
    private void OnToolWindowStateChanged(object? sender, string toolKey)
    {
        // Refresh running states on UI thread
        System.Windows.Application.Current.Dispatcher.Invoke(UpdateRunningStates);
    }

    /// <summary>
    /// Tries a catalog sync, rebuilds the master list from the repository, applies update and
    /// running state, restores the selection and refilters. Errors from the sync itself are logged
    /// and ignored; any other failure is reported to the user.
    /// </summary>
    private async Task LoadToolsAsync(bool forceSync = false, CancellationToken cancellationToken = default)
    {
        // A call made while a load is running returns at once and does nothing, for example a
        // Refresh during the initial load.
        if (IsLoading) return;
        IsLoading = true;
        _logger.Information("Loading tool workshop catalog");

        try
        {
            // Kept in its own try so a sync failure, such as being offline, still lets the list
            // load from the cached catalog.
            try
            {
                var syncResult = await _workshopSyncService.SyncCatalogAsync(forceSync, cancellationToken);
                if (syncResult.IsSuccess)
                {
                    if (syncResult.EntriesAdded > 0 || syncResult.EntriesUpdated > 0)
                        _logger.Information("Catalog synced: {Added} added, {Updated} updated, {Removed} removed",
                            syncResult.EntriesAdded, syncResult.EntriesUpdated, syncResult.EntriesRemoved);
                }
                else
                {
                    _logger.Debug("Catalog sync skipped or failed: {Error}", syncResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Catalog sync exception - will use cached data");
            }

            // Failures from here on go to the outer catch, which notifies the user.
            var entries = await _catalogRepository.GetAllAsync(cancellationToken);

            // The list is rebuilt from new item objects. SelectedTool moves to the new item of its
            // package below; an item captured by a running command keeps its old object.
            _allTools.Clear();

            // Sorted by display name, so the list and FilteredTools[0] follow that order.
            foreach (var entry in entries.OrderBy(e => e.DisplayName))
            {
                // PreviewUrls by position: 0 is static, 1 is animated, the rest are screenshots.
                // With one URL both previews use it. With three URLs there is one screenshot. With
                // none, both are null and there are no screenshots.
                var staticPreviewUrl = entry.PreviewUrls.Count > 0 ? entry.PreviewUrls[0] : null;
                var animatedPreviewUrl = (entry.PreviewUrls.Count > 1 ? entry.PreviewUrls[1] : null) ?? staticPreviewUrl;
                var screenshots = entry.PreviewUrls.Skip(2).ToList();
                
                _logger.Debug("tool {PackageId}: PreviewUrls count={Count}, static={Static}, animated={Animated}", 
                    entry.PackageId, entry.PreviewUrls.Count, staticPreviewUrl, animatedPreviewUrl);
                
                var item = new ToolWorkshopItem
                {
                    PackageId = entry.PackageId,
                    Name = entry.DisplayName,
                    Description = entry.ShortDescription,
                    Category = entry.Category,
                    CategoryLabel = GetCategoryLabel(entry.Category),
                    PreviewColor = GetPreviewColor(entry.Category),
                    PreviewIcon = "Icon.Library",
                    Author = entry.Author.Name,
                    Version = entry.LatestVersion.ToString(),
                    DownloadCount = entry.DownloadCount,
                    IsInstalled = false,
                    DownloadUrl = entry.DownloadUrl,
                    FileSizeBytes = entry.FileSizeBytes,
                    PreviewImageUrl = staticPreviewUrl,
                    AnimatedPreviewPath = animatedPreviewUrl,
                    Screenshots = screenshots
                };
                // Awaited once per entry, one entry at a time, so load time grows with catalog
                // size.
                item.IsInstalled = await _toolPackageInstaller.IsInstalledAsync(entry.PackageId, cancellationToken);
                // Taken as the catalog version for now. ApplyUpdateStateAsync replaces it for
                // packages that have an update.
                item.InstalledVersion = item.IsInstalled ? item.Version : null;
                item.IsUpdateAvailable = false;
                _allTools.Add(item);
            }

            // Must run after the list is built, because it iterates _allTools and reads each
            // IsInstalled.
            await ApplyUpdateStateAsync(cancellationToken);
            TotalCount = _allTools.Count;
            InstalledCount = _allTools.Count(w => w.IsInstalled);
            // With its package gone the selection is cleared, and ApplyFilters selects the first.
            var reselected = _allTools.FirstOrDefault(t => t.PackageId == SelectedTool?.PackageId);
            if (reselected != null)
                await SelectToolAsync(reselected);
            else
                SelectedTool = null;
            // Runs after the selection is restored, so ApplyFilters picks the first item only when
            // no selection survived.
            ApplyFilters();
            _logger.Information("Loaded {Count} tools in workshop ({Installed} installed)", TotalCount, InstalledCount);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load tool workshop");
            _notificationService.ShowInfo($"Failed to load tools: {ex.Message}", "Error");
        }
        finally
        {
            // Cleared in finally so a failed load does not block every later load.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Debounces search: each change cancels the pending delay and starts a new 250 ms one. Typing
    /// "clo" quickly filters once, 250 ms after the "o".
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        // With no continuation options the continuation runs even when the delay is cancelled,
        // hence the token check inside. TaskScheduler.Default runs it off the UI thread, hence
        // Dispatcher.Invoke.
        Task.Delay(250, _searchCts.Token).ContinueWith(_ =>
        {
            if (!_searchCts.Token.IsCancellationRequested)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(ApplyFilters);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Tab changes refilter at once, with no delay.
    /// </summary>
    partial void OnSelectedFilterTabChanged(FilterTab? oldValue, FilterTab newValue)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Rebuilds FilteredTools from the master list: category first, then a trimmed,
    /// case-insensitive match on name, description, category label or author. If nothing is
    /// selected, it selects the first result. Callers reach it on the UI thread, the search path
    /// through Dispatcher.Invoke.
    /// </summary>
    private void ApplyFilters()
    {
        FilteredTools.Clear();
        var query = _allTools.AsEnumerable();
        if (SelectedFilterTab?.Category != null)
        {
            query = query.Where(w => w.Category == SelectedFilterTab.Category);
        }
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Trimmed, so "  clock " matches a tool named "Clock".
            var search = SearchText.Trim();
            query = query.Where(w =>
                w.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                w.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                w.CategoryLabel.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                w.Author.Contains(search, StringComparison.OrdinalIgnoreCase));
        }
        foreach (var item in query)
        {
            FilteredTools.Add(item);
        }
        HasTools = FilteredTools.Count > 0;
        if (FilteredTools.Count > 0 && SelectedTool == null)
        {
            // The task is discarded. Previews for the first result load in the background.
            _ = SelectToolAsync(FilteredTools[0]);
        }
    }

    /// <summary>
    /// Gives the display label for a category. Any category not listed here shows as "Other".
    /// </summary>
    private static string GetCategoryLabel(ToolCategory category)
    {
        return category switch
        {
            ToolCategory.Productivity => "Productivity",
            ToolCategory.System => "System",
            ToolCategory.Media => "Media",
            ToolCategory.Utilities => "Utilities",
            ToolCategory.General => "General",
            _ => "Other"
        };
    }

    /// <summary>
    /// Maps each category to a fixed color string. Any category not listed gets the last color.
    /// </summary>
    private static string GetPreviewColor(ToolCategory category)
    {
        return category switch
        {
            ToolCategory.Productivity => "#3B82F6",
            ToolCategory.System => "#EF4444",
            ToolCategory.Media => "#8B5CF6",
            ToolCategory.Utilities => "#10B981",
            ToolCategory.General => "#6366F1",
            _ => "#6B7280"
        };
    }

    /// <summary>
    /// Asks the sync service for updates and sets update and running flags on the installed items.
    /// Uninstalled items get both cleared. Any failure, including a repeated package id that makes
    /// ToDictionary throw, is logged at debug level and leaves the flags as LoadToolsAsync set
    /// them.
    /// </summary>
    private async Task ApplyUpdateStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var updateResult = await _workshopSyncService.CheckForUpdatesAsync(cancellationToken);
            // Keyed case-insensitively, so "My.Tool" in the update list matches an item "my.tool".
            var updateMap = updateResult.AvailableUpdates.ToDictionary(
                u => u.PackageId,
                u => u,
                StringComparer.OrdinalIgnoreCase);
            int updateCount = 0;
            foreach (var item in _allTools)
            {
                if (!item.IsInstalled)
                {
                    item.IsUpdateAvailable = false;
                    item.IsRunning = false;
                    continue;
                }
                item.IsRunning = IsToolRunningForPackage(item.PackageId);
                if (updateMap.TryGetValue(item.PackageId, out var info))
                {
                    item.IsUpdateAvailable = true;
                    // The installed version comes from the update info, so the item shows the
                    // version on disk and not the catalog version.
                    item.InstalledVersion = info.InstalledVersion;
                    updateCount++;
                }
                else
                {
                    item.IsUpdateAvailable = false;
                }
            }
            // Notifies only on a positive count that differs from the last one. Counts 2, 0, 2
            // notify twice, because the 0 resets the remembered value.
            if (updateCount > 0 && updateCount != _lastNotifiedUpdateCount)
            {
                _notificationService.ShowInfo($"{updateCount} tool update(s) available in Marketplace/Library.", "Updates Available");
            }
            _lastNotifiedUpdateCount = updateCount;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to apply update state to marketplace items");
        }
    }

    /// <summary>
    /// An item that is not installed always ends up not running. Each installed item costs a scan
    /// of the tools folder.
    /// </summary>
    private void UpdateRunningStates()
    {
        foreach (var item in _allTools)
        {
            item.IsRunning = item.IsInstalled && IsToolRunningForPackage(item.PackageId);
        }
    }

    /// <summary>
    /// Scans the subfolders of the installer's community path, parses each manifest, and returns
    /// the first folder whose PackageId matches case-insensitively. The try wraps the whole loop,
    /// so a manifest that fails to parse ends the scan and null is returned.
    /// </summary>
    private string? GetInstallPathForPackage(string packageId)
    {
        try
        {
            var communityPath = _toolPackageInstaller.CommunityToolsPath;
            if (!Directory.Exists(communityPath)) return null;

            var directories = Directory.GetDirectories(communityPath);
            foreach (var dir in directories)
            {
                var manifestPath = Path.Combine(dir, "manifest.json");
                if (File.Exists(manifestPath))
                {
                    var manifestJson = File.ReadAllText(manifestPath);
                    var manifest = JsonSerializer.Deserialize<ToolManifest>(manifestJson, _jsonOptions);
                    if (manifest?.PackageId != null && manifest.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase))
                        return dir;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to resolve install path for {PackageId}", packageId);
        }
        return null;
    }

    /// <summary>
    /// Resolves the installed folder and the tool key the same way as CloseTool, then asks the
    /// window service. Any exception is taken as not running. Each call rescans the tools folder
    /// and reads the manifest again.
    /// </summary>
    private bool IsToolRunningForPackage(string packageId)
    {
        try
        {
            var installPath = GetInstallPathForPackage(packageId);
            if (installPath == null) return false;

            var toolKey = Path.GetFileName(installPath);
            var manifestPath = Path.Combine(installPath, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = JsonSerializer.Deserialize<ToolManifest>(File.ReadAllText(manifestPath), _jsonOptions);
                if (manifest?.ToolKey != null) toolKey = manifest.ToolKey;
            }

            return _toolWindowService.IsToolRunning(toolKey);
        }
        catch { return false; }
    }
}
