using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OverlayOS.Application.Abstractions;
using OverlayOS.Services;
using Serilog;

namespace OverlayOS.ViewModels;

/// <summary>
/// The shell window's state: which page is shown, page creation, the app update check and the
/// diagnostics export.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    private readonly DiagnosticsExportService _diagnostics;
    private readonly IUserNotificationService _notifications;
    private readonly IAppUpdateService _appUpdateService;
    private readonly Dictionary<string, Func<object>> _factories = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger _logger = Log.ForContext<ShellViewModel>();

    /// <summary>Gets the page view model on show.</summary>
    [ObservableProperty]
    private object? _currentPage;

    /// <summary>Gets the key of the page on show.</summary>
    [ObservableProperty]
    private string _currentPageKey = string.Empty;

    /// <summary>Gets the newer version found and its download link, kept for the session; null until one is found.</summary>
    [ObservableProperty]
    private string? _updateNotice;

    public ShellViewModel(DiagnosticsExportService diagnostics, IUserNotificationService notifications, IAppUpdateService appUpdateService)
    {
        _diagnostics = diagnostics;
        _notifications = notifications;
        _appUpdateService = appUpdateService;
        _factories["Settings"] = () => SettingsViewModel.Instance;
    }

    /// <summary>Gets the page keys in navigation order.</summary>
    public IReadOnlyList<string> PageKeys { get; } = ["Home", "Library", "Marketplace", "TaskManager", "Wallpaper", "Settings"];

    /// <summary>
    /// Sets how each page's view model is made; each is made once, on first visit.
    /// </summary>
    public void RegisterFactories(
        Func<LauncherViewModel> launcher,
        Func<ToolLibraryViewModel> library,
        Func<ToolWorkshopViewModel> workshop,
        Func<TaskManagerViewModel> taskManager,
        Func<WallpaperViewModel> wallpaper)
    {
        _factories["Home"] = launcher;
        _factories["Library"] = library;
        _factories["Marketplace"] = workshop;
        _factories["TaskManager"] = taskManager;
        _factories["Wallpaper"] = wallpaper;
    }

    /// <summary>
    /// Shows the named page; an unknown name is logged and ignored.
    /// </summary>
    [RelayCommand]
    public void NavigateTo(string destination)
    {
        if (!_pages.TryGetValue(destination, out var page))
        {
            if (!_factories.TryGetValue(destination, out var factory))
            {
                _logger.Warning("Unknown page {Destination}", destination);
                return;
            }

            page = factory();
            _pages[destination] = page;
        }

        (CurrentPage as TaskManagerViewModel)?.Stop();
        CurrentPage = page;
        CurrentPageKey = PageKeys.First(k => k.Equals(destination, StringComparison.OrdinalIgnoreCase));
        (page as TaskManagerViewModel)?.Start();
    }

    /// <summary>Shows the Home page.</summary>
    public void NavigateHome() => NavigateTo("Home");

    /// <summary>
    /// Asks the release feed for a newer version and tells the user of one; a failed check is only
    /// logged.
    /// </summary>
    public async Task CheckForUpdateAsync()
    {
        try
        {
            var result = await _appUpdateService.CheckForUpdateAsync();
            if (result.UpdateAvailable)
            {
                UpdateNotice = $"Version {result.LatestVersion} is available: {result.DownloadUrl}";
                _notifications.ShowInfo($"Version {result.LatestVersion} is available: {result.DownloadUrl}", "Update available");
            }
            else if (result.ErrorMessage is not null)
            {
                _logger.Warning("App update check failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "App update check failed");
        }
    }

    /// <summary>
    /// Writes the diagnostics file and tells the user where it went.
    /// </summary>
    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        try
        {
            var path = await _diagnostics.ExportAsync();
            _notifications.ShowInfo($"Diagnostics saved to {path}", "Diagnostics exported");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Diagnostics export failed");
            _notifications.ShowInfo($"Diagnostics could not be exported: {ex.Message}", "Export failed");
        }
    }
}
