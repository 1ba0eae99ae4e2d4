/*
 * Builds the list of community tools installed on this machine by scanning the per-tool folders
 * under the user's application-data directory, reading each folder's manifest.json into a
 * CommunityToolItem, and exposing a search-filtered, name-sorted view of them. LoadToolsAsync is
 * the central path: it runs on construction, on install and uninstall messages and after a
 * successful update; it rebuilds the item list on the UI dispatcher, restores the selection and
 * then marks the tools that have newer versions. Commands launch, close, uninstall and update
 * tools through the injected services, and the tool-window events keep each item's IsRunning flag
 * current. _allTools holds every parsed tool, and ApplyFilters rebuilds the bound _filteredTools
 * view from it.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using OverlayOS.Services;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.ViewModels;

/// <summary>
/// ViewModel for the Community Tools tab - displays tools downloaded from the workshop.
/// </summary>
public partial class ToolLibraryViewModel : ObservableObject
{
    private readonly IToolWindowService _toolWindowService;
    private readonly IUserNotificationService _notificationService;
    private readonly IToolPackageUninstaller _toolUninstaller;
    private readonly IWorkshopSyncService _workshopSyncService;
    /// <summary>
    /// Logger tagged with this class as its source context, so its entries can be filtered per view
    /// model.
    /// </summary>
    private readonly ILogger _logger = Log.ForContext<ToolLibraryViewModel>();

    /// <summary>
    /// Besides driving the UI, this flag is the guard that stops LoadToolsAsync from running twice
    /// at once.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private CommunityToolItem? _selectedTool;

    /// <summary>
    /// ApplyFilters sets this from the filtered count, but loading and uninstalling then overwrite
    /// it from the full count, so its value depends on which ran last.
    /// </summary>
    [ObservableProperty]
    private bool _hasTools;

    /// <summary>
    /// Every tool parsed from disk. The lifecycle events, the update check and the filter all read
    /// this list, not the view.
    /// </summary>
    private readonly ObservableCollection<CommunityToolItem> _allTools = new();
    /// <summary>
    /// The bound view is cleared and refilled in place, so bindings keep the same collection
    /// instance across reloads.
    /// </summary>
    private readonly ObservableCollection<CommunityToolItem> _filteredTools = new();

    /// <summary>
    /// Shared options so that manifest keys match regardless of case; "packageId" and "PackageId"
    /// both fill PackageId.
    /// </summary>
    private static readonly JsonSerializerOptions s_caseInsensitiveOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Holds the update count from the previous check. It starts at -1 so that the first positive
    /// count always notifies. For example, counts of 3 then 3 give one notice, while 3 then 2 give
    /// two. A count of 0 resets it, so a later 3 notifies again.
    /// </summary>
    private int _lastNotifiedUpdateCount = -1;

    public ToolLibraryViewModel(
        IToolWindowService toolWindowService, 
        IUserNotificationService notificationService,
        IToolPackageUninstaller toolUninstaller,
        IWorkshopSyncService workshopSyncService)
    {
        _toolWindowService = toolWindowService;
        _notificationService = notificationService;
        _toolUninstaller = toolUninstaller;
        _workshopSyncService = workshopSyncService;

        // Subscribe to tool lifecycle events to update IsRunning state
        _toolWindowService.ToolLaunched += OnToolLaunched;
        // The events are subscribed before the first load starts. The load is fire-and-forget, so
        // its errors are caught inside LoadToolsAsync.
        _toolWindowService.ToolClosed += OnToolClosed;

        // Load tools
        _ = LoadToolsAsync();

        // Listen for tool installation completion
        WeakReferenceMessenger.Default.Register<ToolInstalledMessage>(this, (_, _) =>
        {
            // The reload is marshalled onto the UI thread because the collections are bound there.
            // The returned task is not awaited, and a reload that arrives while another is running
            // is dropped by the IsLoading check.
            System.Windows.Application.Current.Dispatcher.Invoke(() => LoadToolsAsync());
        });

        // Listen for uninstalls, from this page or the Marketplace
        WeakReferenceMessenger.Default.Register<ToolUninstalledMessage>(this, (_, _) =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => LoadToolsAsync());
        });
    }

    public ObservableCollection<CommunityToolItem> FilteredTools => _filteredTools;

    [RelayCommand]
    private async Task LoadToolsAsync()
    {
        // A call made while a load is in progress returns at once. It is dropped, not queued, so
        // changes made on disk during that window show only on the next reload.
        if (IsLoading) return;

        IsLoading = true;
        try
        {
            _logger.Information("Loading tools from Community folder");

            // Only locating the folders runs on the thread pool. Reading and parsing the manifests
            // happens inside the Dispatcher.Invoke below, so that work runs on the UI thread.
            await Task.Run(() =>
            {
                var toolsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "OverlayOS", "tools", "Community");

                // When the folder is missing it is created, and the method returns before the
                // dispatcher block. The collections, HasTools and the selection are left as they
                // were, and the update check still runs.
                if (!Directory.Exists(toolsPath))
                {
                    _logger.Warning("Community folder does not exist: {Path}", toolsPath);
                    Directory.CreateDirectory(toolsPath);
                    return;
                }

                var toolFolders = Directory.GetDirectories(toolsPath);
                _logger.Information("Found {Count} tool folders", toolFolders.Length);

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Every reload replaces the items with new objects, which is why the selection
                    // has to be restored by PackageId further down.
                    _allTools.Clear();

                    foreach (var folder in toolFolders)
                    {
                        // Each folder has its own try block, so a corrupt manifest or an
                        // unreadable file skips only that tool.
                        try
                        {
                            var manifestPath = Path.Combine(folder, "manifest.json");
                            if (!File.Exists(manifestPath))
                            {
                                _logger.Warning("No manifest found in {Folder}", folder);
                                continue;
                            }

                            var manifestJson = File.ReadAllText(manifestPath);
                            var manifest = JsonSerializer.Deserialize<ToolManifest>(manifestJson, s_caseInsensitiveOptions);

                            if (manifest == null)
                            {
                                _logger.Warning("Failed to parse manifest in {Folder}", folder);
                                continue;
                            }

                            // PackageId is required because selection restore, uninstall and
                            // update matching are all keyed on it.
                            if (string.IsNullOrEmpty(manifest.PackageId))
                            {
                                _logger.Warning("Manifest missing PackageId in {Folder}", folder);
                                continue;
                            }

                            _logger.Information("Found tool: {ToolKey} - {DisplayName}",
                                manifest.ToolKey, manifest.DisplayName);

                            // Missing manifest fields get defaults. ToolKey falls back to the
                            // folder name, but EntryFile is built from the manifest's ToolKey.
                            // With no Entry and a ToolKey of "clock", EntryFile is "clock.dll";
                            // with neither set it becomes just ".dll", since concatenating null
                            // with a string gives the string.
                            var item = new CommunityToolItem
                            {
                                PackageId = manifest.PackageId,
                                ToolKey = manifest.ToolKey ?? Path.GetFileName(folder),
                                Name = manifest.DisplayName ?? "Unknown tool",
                                Description = manifest.Description ?? "",
                                Category = manifest.Category ?? "General",
                                Version = manifest.Version ?? "1.0.0",
                                InstallPath = folder,
                                EntryFile = manifest.Entry ?? manifest.ToolKey + ".dll",
                                DefaultWidth = manifest.DefaultSize?.Width ?? 400,
                                DefaultHeight = manifest.DefaultSize?.Height ?? 300,
                                AuthorName = manifest.Author?.Name ?? "",
                                AuthorUrl = manifest.Author?.Url ?? "",
                                IsVerifiedPublisher = IsMelnevoPublisher(manifest)
                            };

                            // Load preview images
                            LoadPreviewImage(item, folder, manifest);

                            // Check if running
                            item.IsRunning = _toolWindowService.IsToolRunning(item.ToolKey);

                            _allTools.Add(item);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Failed to load tool from {Folder}", folder);
                        }
                    }

                    // Update flags are cleared here and set again by ApplyAvailableUpdatesAsync
                    // after this block. If that check fails, they stay cleared.
                    foreach (var item in _allTools)
                    {
                        item.HasUpdate = false;
                        item.AvailableVersion = null;
                    }

                    ApplyFilters();
                    // This overrides the filtered-count value ApplyFilters just set, so HasTools
                    // reflects whether any tool is installed at all.
                    HasTools = _allTools.Count > 0;
                    _logger.Information("Loaded {Count} tools from Community folder", _allTools.Count);

                    // A reload replaces every item, so the selection moves to the new item of the same
                    // package, or to the first tool when that package is gone.
                    if (_allTools.Count > 0)
                    {
                        // If a tool with the selected tool's PackageId still exists, its new item
                        // is selected. Otherwise the first item in folder-enumeration order is
                        // selected, which may not be the first entry in the sorted view.
                        SelectTool(_allTools.FirstOrDefault(t => t.PackageId == SelectedTool?.PackageId) ?? _allTools[0]);
                    }
                });
            });

            // The update check runs only after the list has been rebuilt, because it marks items
            // in _allTools.
            await ApplyAvailableUpdatesAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load tools from Community folder");
            // Catches failures from the folder scan or the dispatcher block. Failures of single
            // manifests are already handled per folder.
            _notificationService.ShowInfo("Failed to load tools. Please try again.", "Error");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddToolAsync(CommunityToolItem? item)
    {
        // The IsLaunching flag ignores repeat clicks while a launch is still awaiting the service.
        if (item == null || item.IsLaunching) return;

        // Set IsLaunching to show user that the tool is being processed
        item.IsLaunching = true;

        try
        {
            _logger.Information("Adding tool: {ToolKey}", item.ToolKey);

            // Tool might be running already or being launched - just show it
            var wasRunning = item.IsRunning;
            await _toolWindowService.ShowCommunityToolAsync(
                item.ToolKey,
                item.Name,
                item.InstallPath,
                item.EntryFile,
                item.DefaultWidth,
                item.DefaultHeight);

            // Only show notification if the tool was not running and now is
            if (!wasRunning && item.IsRunning)
            {
                _notificationService.ShowInfo($"Launched {item.Name}", "Tool Launched");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to add tool {ToolKey}", item.ToolKey);
            _notificationService.ShowInfo($"Failed to add {item.Name}: {ex.Message}", "Error");
        }
        finally
        {
            // The launch flag is reset even after a failure, so the item can be clicked again.
            item.IsLaunching = false;
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the update is marshalled there. Keys match
    /// case-insensitively, and every item sharing the key is updated.
    /// </summary>
    private void OnToolLaunched(object? sender, string toolKey)
    {
        // Update IsRunning status for all tools with this key
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var tool in _allTools.Where(t => t.ToolKey.Equals(toolKey, StringComparison.OrdinalIgnoreCase)))
            {
                tool.IsRunning = true;
            }
        });
    }

    /// <summary>
    /// Mirrors OnToolLaunched and clears the running flag for every item with a matching key.
    /// </summary>
    private void OnToolClosed(object? sender, string toolKey)
    {
        // Update IsRunning status for all tools with this key
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var tool in _allTools.Where(t => t.ToolKey.Equals(toolKey, StringComparison.OrdinalIgnoreCase)))
            {
                tool.IsRunning = false;
            }
        });
    }

    [RelayCommand]
    private void CloseTool(CommunityToolItem? item)
    {
        // Only items currently marked as running are acted on.
        if (item == null || !item.IsRunning) return;

        try
        {
            _logger.Information("Closing tool: {ToolKey}", item.ToolKey);

            // The window is looked up by ToolKey. If none is registered, nothing happens.
            // IsRunning is not reset here; that is left to the ToolClosed event.
            var runningTools = _toolWindowService.GetRunningToolWindows();
            if (runningTools.TryGetValue(item.ToolKey, out var window))
            {
                window.Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to close tool {ToolKey}", item.ToolKey);
            _notificationService.ShowInfo($"Failed to close {item.Name}: {ex.Message}", "Error");
        }
    }

    [RelayCommand]
    private void OpenPreviewPage(CommunityToolItem? item)
    {
        if (item == null) return;

        try
        {
            // PackageId is escaped so that characters such as '/' or spaces stay inside a single
            // path segment.
            var previewUrl = $"https://overlayos.melnevo.com/tools/{Uri.EscapeDataString(item.PackageId)}";
            // UseShellExecute lets the shell open the address in the default browser. Failures are
            // only logged, and the user is not told.
            Process.Start(new ProcessStartInfo
            {
                FileName = previewUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open preview page for {ToolKey}", item.ToolKey);
        }
    }

    [RelayCommand]
    private void OpenFolder(CommunityToolItem? item)
    {
        if (item == null) return;

        try
        {
            // A missing install folder is ignored without any message.
            if (Directory.Exists(item.InstallPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = item.InstallPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open folder for {ToolKey}", item.ToolKey);
            _notificationService.ShowInfo("Failed to open folder", "Error");
        }
    }

    [RelayCommand]
    private async Task UninstallAsync(CommunityToolItem? item)
    {
        if (item == null) return;

        try
        {
            _logger.Information("Uninstalling tool: {PackageId}", item.PackageId);

            // Uninstall is refused while any instance of the package is open, and the user is told
            // how many are open.
            var activeCount = await _toolUninstaller.GetActiveInstanceCountAsync(item.PackageId);
            if (activeCount > 0)
            {
                _notificationService.ShowInfo(
                    $"Please close all {item.Name} tool windows before uninstalling. ({activeCount} active)",
                    "Cannot Uninstall");
                return;
            }

            // The selection is cleared first so the item being removed is no longer bound as the
            // selected tool.
            if (ReferenceEquals(SelectedTool, item))
                SelectedTool = null;

            // Clearing the preview references lets bound views let go of the preview files. The
            // short delay and the two forced collections give released objects a chance to be
            // finalized before the package files are deleted.
            item.PreviewImagePath = null;
            item.AnimatedPreviewPath = null;
            item.PreviewImageSource = null;

            await Task.Delay(200);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // The item is removed from both lists before the uninstaller runs. The view is edited
            // directly instead of being rebuilt by ApplyFilters.
            _allTools.Remove(item);
            _filteredTools.Remove(item);
            HasTools = _allTools.Count > 0;

            if (SelectedTool == null)
                SelectedTool = _filteredTools.FirstOrDefault();

            var result = await _toolUninstaller.UninstallByPackageIdAsync(
                item.PackageId,
                new ToolUninstallOptions
                {
                    RemoveInstancesImmediately = true,
                    PreserveUserData = false,
                    Force = false
                });

            // An "active instance" failure puts the item back at the end of _allTools and rebuilds
            // the view, without restoring the selection. Any other failure leaves the item out of
            // both lists, and no uninstalled message is sent.
            if (!result.IsSuccess)
            {
                _logger.Warning("Uninstaller reported failure: {Error}", result.ErrorMessage);
                
                if (result.ErrorMessage?.Contains("active instance") == true)
                {
                    _notificationService.ShowInfo(
                        $"Please close all {item.Name} tools and try again.",
                        "Cannot Uninstall");
                    
                    _allTools.Add(item);
                    ApplyFilters();
                    return;
                }
                
                _notificationService.ShowInfo(
                    "Uninstall completed but some files may remain. Restart the app to complete cleanup.",
                    "Partial Uninstall");
                return;
            }

            _notificationService.ShowInfo($"Uninstalled {item.Name}", "tool Removed");
            // This instance is also registered for this message, so it reloads from disk as well.
            WeakReferenceMessenger.Default.Send(new ToolUninstalledMessage(item.PackageId));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to uninstall tool {PackageId}", item.PackageId);
            _notificationService.ShowInfo($"Failed to uninstall: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that cancels the token passed in here.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task UpdateToolAsync(CommunityToolItem? item, CancellationToken cancellationToken)
    {
        if (item == null || !item.HasUpdate)
            return;

        // The confirmation dialog blocks on the UI thread before any update work starts.
        var result = MessageBox.Show(
            $"Update {item.Name} from {item.Version} to {item.AvailableVersion}?",
            "Tool Update Available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            var updateResult = await _workshopSyncService.UpdatePackageAsync(item.PackageId, cancellationToken: cancellationToken);
            if (updateResult.IsSuccess)
            {
                _notificationService.ShowInfo($"Updated {item.Name} successfully.", "Update Complete");
                // The reload refreshes the version and update flags. If a load is already running,
                // this call returns at once because of the IsLoading guard.
                await LoadToolsAsync();
            }
            else
            {
                _notificationService.ShowInfo($"Failed to update {item.Name}: {updateResult.ErrorMessage}", "Update Failed");
            }
        }
        catch (OperationCanceledException)
        {
            _notificationService.ShowInfo("Update cancelled.", "Cancelled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to update tool {PackageId}", item.PackageId);
            _notificationService.ShowInfo($"Failed to update {item.Name}: {ex.Message}", "Update Failed");
        }
    }

    /// <summary>
    /// Clears the flag on the previous selection so that at most one item shows as selected through
    /// this path.
    /// </summary>
    public void SelectTool(CommunityToolItem item)
    {
        if (SelectedTool != null)
        {
            SelectedTool.IsSelected = false;
        }
        item.IsSelected = true;
        SelectedTool = item;
    }

    partial void OnSearchTextChanged(string value)
    {
        // A generated hook that refilters on every change to the search text.
        ApplyFilters();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Matches are case-insensitive substring hits on name, description, category or tool key, so
    /// "clo" finds a tool keyed "clock". Empty or whitespace-only text shows every tool. Results
    /// are ordered by Name using the default string comparer.
    /// </summary>
    private void ApplyFilters()
    {
        _filteredTools.Clear();

        var filtered = _allTools.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(w =>
                w.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                w.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                w.Category.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                w.ToolKey.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var item in filtered.OrderBy(w => w.Name))
        {
            _filteredTools.Add(item);
        }

        HasTools = _filteredTools.Count > 0;
    }

    private void LoadPreviewImage(CommunityToolItem item, string folder, ToolManifest manifest)
    {
        try
        {
            // Candidates are tried in order: the manifest's static preview, then
            // Assets/preview.png, then preview.png. Null or empty entries are skipped, and the
            // first file that exists wins.
            var previewPaths = new[]
            {
                manifest.Preview?.Static,
                "Assets/preview.png",
                "preview.png"
            };

            foreach (var path in previewPaths.Where(p => !string.IsNullOrEmpty(p)))
            {
                // Manifest paths use forward slashes, which are converted to the platform
                // separator before being joined to the install folder.
                var fullPath = Path.Combine(folder, path!.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(fullPath))
                {
                    item.PreviewImagePath = fullPath;
                    item.PreviewImageSource = LoadImageFromPath(fullPath);
                    _logger.Debug("Loaded static preview for {ToolKey}: {Path}", item.ToolKey, path);
                    break;
                }
            }

            // Animated candidates are searched the same way, but only the path is recorded;
            // nothing is decoded here.
            var animatedPreviewPaths = new[]
            {
                manifest.Preview?.Animated,
                "Assets/preview.mp4",
                "Assets/preview.gif",
                "preview.mp4",
                "preview.gif"
            };

            foreach (var path in animatedPreviewPaths.Where(p => !string.IsNullOrEmpty(p)))
            {
                var fullPath = Path.Combine(folder, path!.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(fullPath))
                {
                    item.AnimatedPreviewPath = fullPath;
                    _logger.Debug("Loaded animated preview for {ToolKey}: {Path}", item.ToolKey, path);
                    break;
                }
            }

            // Without a static preview, the animated file is used as the still image as well. A
            // GIF decodes to a bitmap, while a file that fails to decode leaves the image null.
            if (item.PreviewImagePath == null && item.AnimatedPreviewPath != null)
            {
                item.PreviewImagePath = item.AnimatedPreviewPath;
                item.PreviewImageSource = LoadImageFromPath(item.AnimatedPreviewPath);
            }

            // Only screenshots that exist on disk are added, in the order the manifest lists them.
            if (manifest.Preview?.Screenshots != null)
            {
                foreach (var screenshot in manifest.Preview.Screenshots)
                {
                    var fullPath = Path.Combine(folder, screenshot.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(fullPath))
                    {
                        item.Screenshots.Add(fullPath);
                        _logger.Debug("Loaded screenshot for {ToolKey}: {Path}", item.ToolKey, screenshot);
                    }
                }
            }

            // A video-only preview decodes to no image, so it gets the default icon as well.
            if (item.PreviewImageSource == null)
            {
                _logger.Debug("No preview image for {ToolKey}, using default tool icon", item.ToolKey);
                try
                {
                    // The fallback icon is loaded from the application's embedded resources.
                    // Freezing it makes it shareable across threads, and any failure leaves the
                    // image null.
                    var defaultIcon = new BitmapImage(new Uri("pack://application:,,,/Assets/default-tool-48.png"));
                    defaultIcon.Freeze();
                    item.PreviewImageSource = defaultIcon;
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to load preview for {ToolKey}", item.ToolKey);
        }
    }

    /// <summary>
    /// With OnLoad caching, the whole file is read during EndInit, so the image does not depend on
    /// the file once loaded. Freeze makes it immutable and usable from any thread. Any error gives
    /// null instead of an exception.
    /// </summary>
    private static BitmapImage? LoadImageFromPath(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both checks must pass, case-insensitively: the PackageId must start with the fixed prefix,
    /// and the author name must equal the fixed name. A matching prefix with a different author
    /// gives false.
    /// </summary>
    private static bool IsMelnevoPublisher(ToolManifest manifest)
    {
        return manifest.PackageId?.StartsWith("com.melnevo.", StringComparison.OrdinalIgnoreCase) == true
            && string.Equals(manifest.Author?.Name, "Melnevo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every item is either marked with the latest version or cleared, so flags left over from
    /// earlier checks do not linger.
    /// </summary>
    private async Task ApplyAvailableUpdatesAsync()
    {
        try
        {
            var result = await _workshopSyncService.CheckForUpdatesAsync();
            // ToDictionary throws if two updates share a PackageId ignoring case. That exception
            // lands in the catch below, leaving all flags as the load cleared them.
            var updatesByPackageId = result.AvailableUpdates
                .ToDictionary(update => update.PackageId, StringComparer.OrdinalIgnoreCase);

            var updateCount = 0;
            foreach (var tool in _allTools)
            {
                if (updatesByPackageId.TryGetValue(tool.PackageId, out var update))
                {
                    tool.HasUpdate = true;
                    tool.AvailableVersion = update.LatestVersion;
                    updateCount++;
                }
                else
                {
                    tool.HasUpdate = false;
                    tool.AvailableVersion = null;
                }
            }

            // The notice is shown only when the count is positive and differs from the previous
            // check, so repeated reloads with the same pending updates do not repeat it.
            if (updateCount > 0 && updateCount != _lastNotifiedUpdateCount)
            {
                _notificationService.ShowInfo($"{updateCount} tool update(s) available. Open Library or Marketplace to update.", "Updates Available");
            }

            _lastNotifiedUpdateCount = updateCount;
        }
        catch (Exception ex)
        {
            // A failed check is logged only at debug level, with no user notice. The items keep
            // the cleared flags set during loading.
            _logger.Debug(ex, "Update check failed while loading Library");
        }
    }
}
