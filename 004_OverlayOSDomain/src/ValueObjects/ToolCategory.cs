namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// Represents the category of a tool for organization and filtering.
/// </summary>
public enum ToolCategory
{
    /// <summary>
    /// General utility tools.
    /// </summary>
    General = 0,

    /// <summary>
    /// Productivity tools (calendar, tasks, notes, etc.).
    /// </summary>
    Productivity = 1,

    /// <summary>
    /// System monitoring and information tools.
    /// </summary>
    System = 2,

    /// <summary>
    /// Media control and playback tools.
    /// </summary>
    Media = 3,

    /// <summary>
    /// Quick utility tools (clipboard, timers, etc.).
    /// </summary>
    Utilities = 4,

    /// <summary>
    /// Social and communication tools.
    /// </summary>
    Social = 5,

    /// <summary>
    /// Entertainment and fun tools.
    /// </summary>
    Entertainment = 6,

    /// <summary>
    /// Weather and environmental tools.
    /// </summary>
    Weather = 7,

    /// <summary>
    /// Finance and stock tools.
    /// </summary>
    Finance = 8,

    /// <summary>
    /// News and information feeds.
    /// </summary>
    News = 9,

    /// <summary>
    /// Developer tools.
    /// </summary>
    Developer = 10,

    /// <summary>
    /// Health and fitness tools.
    /// </summary>
    Health = 11,

    /// <summary>
    /// Sports and gaming tools.
    /// </summary>
    Sports = 12
}

/// <summary>
/// Represents the source of a tool.
/// </summary>
public enum ToolSource
{
    /// <summary>
    /// Built-in tool shipped with the app.
    /// </summary>
    BuiltIn = 0,

    /// <summary>
    /// Community-contributed tool from marketplace.
    /// </summary>
    Community = 1,

    /// <summary>
    /// Custom user-created tool.
    /// </summary>
    Custom = 2,

    /// <summary>
    /// Tool recovered from files on disk that had no record.
    /// </summary>
    Local = 3,

    /// <summary>
    /// System tool that cannot be uninstalled.
    /// </summary>
    System = 4
}

/// <summary>
/// Represents a Windows permission that a tool may request.
/// </summary>
[Flags]
public enum ToolPermission
{
    /// <summary>
    /// No permissions required.
    /// </summary>
    None = 0,

    /// <summary>
    /// Access to network (internet).
    /// </summary>
    Network = 1 << 0,

    /// <summary>
    /// Read access to file system.
    /// </summary>
    FileSystemRead = 1 << 1,

    /// <summary>
    /// Write access to file system.
    /// </summary>
    FileSystemWrite = 1 << 2,

    /// <summary>
    /// Access to clipboard.
    /// </summary>
    Clipboard = 1 << 3,

    /// <summary>
    /// Access to notifications.
    /// </summary>
    Notifications = 1 << 4,

    /// <summary>
    /// Access to microphone.
    /// </summary>
    Microphone = 1 << 5,

    /// <summary>
    /// Access to camera.
    /// </summary>
    Camera = 1 << 6,

    /// <summary>
    /// Access to location services.
    /// </summary>
    Location = 1 << 7,

    /// <summary>
    /// Access to process information.
    /// </summary>
    ProcessInfo = 1 << 8,

    /// <summary>
    /// Access to startup programs.
    /// </summary>
    Startup = 1 << 9,

    /// <summary>
    /// Access to calendar.
    /// </summary>
    Calendar = 1 << 10,

    /// <summary>
    /// Access to contacts.
    /// </summary>
    Contacts = 1 << 11,

    /// <summary>
    /// Access to execute programs.
    /// </summary>
    ExecutePrograms = 1 << 12,

    /// <summary>
    /// Access to audio devices.
    /// </summary>
    Audio = 1 << 13,

    /// <summary>
    /// Access to system settings.
    /// </summary>
    SystemSettings = 1 << 14,

    /// <summary>
    /// All permissions (dangerous).
    /// </summary>
    All = 0x7FFF
}

/// <summary>
/// Represents the risk level of required permissions.
/// </summary>
public enum PermissionRiskLevel
{
    /// <summary>
    /// No risk.
    /// </summary>
    None = 0,

    /// <summary>
    /// Low risk (network, clipboard).
    /// </summary>
    Low = 1,

    /// <summary>
    /// Medium risk (file system, notifications).
    /// </summary>
    Medium = 2,

    /// <summary>
    /// High risk (camera, microphone, process info).
    /// </summary>
    High = 3,

    /// <summary>
    /// Critical risk (system settings, execute programs).
    /// </summary>
    Critical = 4,

    /// <summary>
    /// Unable to determine.
    /// </summary>
    Unknown = 5
}
