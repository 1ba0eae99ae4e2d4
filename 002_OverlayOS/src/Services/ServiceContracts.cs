using System.Windows;

namespace OverlayOS.Services;

/// <summary>
/// Opens, tracks and hides tool windows.
/// </summary>
public interface IToolWindowService
{
    /// <summary>Raised with the tool key when a tool window opens.</summary>
    event EventHandler<string>? ToolLaunched;

    /// <summary>Raised with the tool key when a tool window closes.</summary>
    event EventHandler<string>? ToolClosed;

    /// <summary>Gets whether tool windows are shown.</summary>
    bool AreToolsVisible { get; }

    /// <summary>Shows or hides every tool window.</summary>
    void ToggleToolVisibility();

    /// <summary>Gets whether a window of the tool is open.</summary>
    bool IsToolRunning(string toolKey);

    /// <summary>Loads the tool from its folder and shows it.</summary>
    Task ShowCommunityToolAsync(string toolKey, string displayName, string installPath, string entryFile,
        int defaultWidth = 400, int defaultHeight = 300);

    /// <summary>Gets the open tool windows by tool key.</summary>
    IReadOnlyDictionary<string, Window> GetRunningToolWindows();
}

/// <summary>
/// The shell window, as tool windows see it.
/// </summary>
public interface IShellWindowService
{
}

/// <summary>
/// Navigation between pages.
/// </summary>
public interface INavigationService
{
}

/// <summary>
/// Shows a tool's settings.
/// </summary>
public interface IToolSettingsService
{
}

/// <summary>
/// Tells the user something.
/// </summary>
public interface IUserNotificationService
{
    /// <summary>Shows an informational message.</summary>
    void ShowInfo(string message, string title);
}

/// <summary>
/// Ends the app.
/// </summary>
public interface IAppLifecycleService
{
    /// <summary>Shuts the app down.</summary>
    void Shutdown();
}

/// <summary>
/// The tray icon and its menu.
/// </summary>
public interface ITrayIconManager : IDisposable
{
    /// <summary>Shows the icon and builds its menu.</summary>
    void Initialize();

    /// <summary>Hides the icon.</summary>
    void Hide();
}
