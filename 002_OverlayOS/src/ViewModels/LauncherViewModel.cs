/*
 * Backs the launcher home page. It scans the Community tools folder under the roaming
 * application-data directory for per-tool manifest.json files and turns each one into an
 * InstalledToolCard with a decoded icon. It also exposes commands to launch a tool, toggle tool
 * visibility, switch the shell to the Library or Marketplace page, and exit. Card running state is
 * read from the tool window service at load time and then kept current by that service's
 * ToolLaunched and ToolClosed events. The constructor starts the first scan, and the generated
 * load command can run it again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OverlayOS.Services;

namespace OverlayOS.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    private readonly IToolWindowService _toolWindowService;
    private readonly IAppLifecycleService _appLifecycleService;
    private readonly IUserNotificationService _userNotificationService;
    /// <summary>
    /// The logger is tagged with this class as its source context, so its entries can be filtered
    /// separately from other view models.
    /// </summary>
    private readonly ILogger _logger = Log.ForContext<LauncherViewModel>();

    [ObservableProperty]
    private string _toolVisibilityButtonText = "Hide Tools";

    [ObservableProperty]
    private string _toolVisibilityIcon = "Icon.ViewAll";

    [ObservableProperty]
    private bool _hasInstalledTools;

    /// <summary>
    /// This getter-only collection is refilled in place with Clear and Add, so views bound to it
    /// stay attached across reloads.
    /// </summary>
    public ObservableCollection<InstalledToolCard> InstalledTools { get; } = [];

    public LauncherViewModel(
        IToolWindowService toolWindowService,
        IAppLifecycleService appLifecycleService,
        IUserNotificationService userNotificationService)
    {
        _toolWindowService = toolWindowService;
        _appLifecycleService = appLifecycleService;
        _userNotificationService = userNotificationService;

        // These handlers are hooked up before the first load so that launches and closes during or
        // after the scan update the cards' IsRunning flags.
        _toolWindowService.ToolLaunched += OnToolLaunched;
        _toolWindowService.ToolClosed += OnToolClosed;
        // The load is started but not awaited, so the constructor returns before the cards exist
        // and the collection fills in afterwards.
        LoadInstalledToolsAsync();
    }

    [RelayCommand]
    private void OpenLibrary()
    {
        // The first open ShellWindow is used. If there is none, or its DataContext is not a
        // ShellViewModel, the command does nothing.
        var shellWindow = System.Windows.Application.Current.Windows.OfType<ShellWindow>().FirstOrDefault();
        if (shellWindow?.DataContext is ShellViewModel shellVm)
        {
            // Both the view model's current page and the window's navigation selection are
            // updated, so the content and the highlighted nav entry agree.
            shellVm.NavigateTo("Library");
            shellWindow.SelectNav("Library");
        }
    }

    [RelayCommand]
    private void OpenWorkshop()
    {
        var shellWindow = System.Windows.Application.Current.Windows.OfType<ShellWindow>().FirstOrDefault();
        if (shellWindow?.DataContext is ShellViewModel shellVm)
        {
            // The Workshop command goes to the page keyed "Marketplace".
            shellVm.NavigateTo("Marketplace");
            shellWindow.SelectNav("Marketplace");
        }
    }

    [RelayCommand]
    private void ToggleToolVisibility()
    {
        _toolWindowService.ToggleToolVisibility();

        // The label and icon are read back from the service after toggling rather than tracked
        // here, so they always show the service's actual state.
        if (_toolWindowService.AreToolsVisible)
        {
            ToolVisibilityButtonText = "Hide Tools";
            ToolVisibilityIcon = "Icon.ViewAll";
        }
        else
        {
            ToolVisibilityButtonText = "Show Tools";
            ToolVisibilityIcon = "Icon.Home";
        }
    }

    [RelayCommand]
    private async Task LaunchToolAsync(InstalledToolCard tool)
    {
        // IsLaunching acts as a re-entry guard, so repeated clicks while a launch is in flight are
        // ignored. The finally block always clears it.
        if (tool == null || tool.IsLaunching) return;
        tool.IsLaunching = true;
        try
        {
            _logger.Information("Launching tool from Home: {ToolKey}", tool.ToolKey);
            // IsRunning is only set by the ToolLaunched handler, so the success notice appears
            // only when the tool was stopped before this call and the event arrived before the
            // await finished.
            var wasRunning = tool.IsRunning;
            await _toolWindowService.ShowCommunityToolAsync(
                tool.ToolKey, tool.Name, tool.InstallPath, tool.EntryFile,
                tool.DefaultWidth, tool.DefaultHeight);
            if (!wasRunning && tool.IsRunning)
                _userNotificationService.ShowInfo($"Launched {tool.Name}", "Tool Launched");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to launch tool {ToolKey}", tool.ToolKey);
            // A failed launch is reported through the info notification with the exception message
            // and an "Error" title.
            _userNotificationService.ShowInfo($"Failed to launch {tool.Name}: {ex.Message}", "Error");
        }
        finally { tool.IsLaunching = false; }
    }

    private void OnToolLaunched(object? sender, string toolKey)
    {
        // The update runs through Dispatcher.Invoke because it changes properties on cards bound
        // to the view. Every card whose key matches, ignoring case, is marked.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var card in InstalledTools.Where(c => c.ToolKey.Equals(toolKey, StringComparison.OrdinalIgnoreCase)))
                card.IsRunning = true;
        });
    }

    private void OnToolClosed(object? sender, string toolKey)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var card in InstalledTools.Where(c => c.ToolKey.Equals(toolKey, StringComparison.OrdinalIgnoreCase)))
                card.IsRunning = false;
        });
    }

    [RelayCommand]
    private async Task LoadInstalledToolsAsync()
    {
        try
        {
            // The directory listing runs on a worker thread, and only card construction is sent
            // back to the UI thread.
            await Task.Run(() =>
            {
                var roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var communityPath = Path.Combine(roamingPath, "OverlayOS", "tools", "Community");
                // If the Community folder is missing, the method returns before clearing, so the
                // existing cards and HasInstalledTools are left as they were.
                if (!Directory.Exists(communityPath)) return;

                var toolFolders = Directory.GetDirectories(communityPath);

                // Build InstalledToolCard objects on UI thread (BitmapImage requires STA thread)
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    InstalledTools.Clear();
                    foreach (var folder in toolFolders)
                    {
                        try
                        {
                            var manifestPath = Path.Combine(folder, "manifest.json");
                            // Folders without a manifest, or whose manifest has no ToolKey, are
                            // skipped silently.
                            if (!File.Exists(manifestPath)) continue;
                            var manifest = System.Text.Json.JsonSerializer.Deserialize<ToolManifest>(
                                File.ReadAllText(manifestPath), s_caseInsensitiveOptions);
                            if (manifest == null || string.IsNullOrEmpty(manifest.ToolKey)) continue;

                            // Missing manifest fields get defaults. Name falls back to ToolKey,
                            // Version to "1.0.0", and the entry file to the key plus ".dll", so a
                            // key "clock" gives "clock.dll". The size defaults to 400 by 300.
                            // IsVerified requires both the package id prefix and the author name
                            // to match.
                            var card = new InstalledToolCard
                            {
                                ToolKey = manifest.ToolKey,
                                Name = manifest.DisplayName ?? manifest.ToolKey,
                                Description = manifest.Description ?? "",
                                Version = manifest.Version ?? "1.0.0",
                                InstallPath = folder,
                                EntryFile = manifest.Entry ?? $"{manifest.ToolKey}.dll",
                                DefaultWidth = manifest.DefaultSize?.Width ?? 400,
                                DefaultHeight = manifest.DefaultSize?.Height ?? 300,
                                IsVerified = IsMelnevoPublisher(manifest),
                            };

                            LoadToolIcon(card, folder, manifest);
                            // Each card starts from the service's current running state. After
                            // that, the event handlers take over.
                            card.IsRunning = _toolWindowService.IsToolRunning(card.ToolKey);
                            InstalledTools.Add(card);
                        }
                        catch (Exception ex) { _logger.Warning(ex, "Failed to read manifest in {Folder}", folder); }
                    }
                    HasInstalledTools = InstalledTools.Count > 0;
                });
            });
        }
        catch (Exception ex) { _logger.Error(ex, "Failed to load installed tools for Home page"); }
    }

    [RelayCommand]
    private void Exit()
    {
        _appLifecycleService.Shutdown();
    }

    private void LoadToolIcon(InstalledToolCard card, string folder, ToolManifest manifest)
    {
        // Candidate icons are tried in order: the manifest's static preview, then
        // Assets/preview.png, then preview.png. Null or empty paths are dropped.
        var candidates = new[] { manifest.Preview?.Static, "Assets/preview.png", "preview.png" }
            .Where(p => !string.IsNullOrEmpty(p));

        foreach (var candidate in candidates)
        {
            // Manifest paths use forward slashes, which are converted to the platform separator
            // before combining with the tool folder.
            var fullPath = Path.Combine(folder, candidate!.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(fullPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the image file is not held
                    // open afterwards. DecodePixelWidth decodes straight to 48 pixels wide.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 48;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bmp.Freeze();
                    card.IconSource = bmp;
                    return;
                }
                catch { }
            }
        }

        // Fallback default icon
        try
        {
            // If this packaged default also fails, IconSource stays null.
            var fallback = new BitmapImage(new Uri("pack://application:,,,/Assets/default-tool-48.png"));
            fallback.Freeze();
            card.IconSource = fallback;
        }
        catch { }
    }

    /// <summary>
    /// A single shared options instance lets manifest keys match properties regardless of case, so
    /// "toolKey" and "ToolKey" both bind.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_caseInsensitiveOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>Returns true when the manifest's package id and author both name the Melnevo publisher.</summary>
    private static bool IsMelnevoPublisher(ToolManifest manifest) =>
        manifest.PackageId?.StartsWith("com.melnevo.", StringComparison.OrdinalIgnoreCase) == true &&
        string.Equals(manifest.Author?.Name, "Melnevo", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Represents a tool that is installed on disk.
/// </summary>
public partial class InstalledToolCard : ObservableObject
{
    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapImage? _iconSource;

    /// <summary>
    /// IsRunning and IsLaunching raise change notifications so bindings refresh when the view model
    /// flips them.
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isLaunching;

    /// <summary>
    /// These plain properties are filled once when the card is built from a manifest. ToolKey is
    /// later compared ignoring case.
    /// </summary>
    public string ToolKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string EntryFile { get; set; } = "";
    public int DefaultWidth { get; set; }
    public int DefaultHeight { get; set; }
    public bool IsVerified { get; set; }
}
