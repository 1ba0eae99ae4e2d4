namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Central definition of cache keys used throughout the application.
/// Prevents magic strings and ensures consistency.
/// </summary>
public static class CacheKeys
{
    // Tool catalog
    public const string ToolCatalog = "tools:catalog:all";
    /// <summary>
    /// Shares the "tools:" prefix, so RemoveByPrefix(ToolsPrefix) also drops this key along with
    /// the catalog and every tool detail.
    /// </summary>
    public const string InstalledTools = "tools:installed:all";
    public const string ToolsPrefix = "tools:";

    public static string Tool(string toolKey) => $"tools:detail:{toolKey}";

    // Launcher layouts
    public const string LayoutsPrefix = "layouts:";
    /// <summary>
    /// The Guid is formatted with its default "D" form, for example "layouts:detail:" followed by a
    /// hyphenated lowercase id.
    /// </summary>
    public static string Layout(System.Guid layoutId) => $"layouts:detail:{layoutId}";

    // User settings
    public const string SettingsPrefix = "settings:";
    /// <summary>
    /// Falls under SettingsPrefix, so clearing "settings:" removes every user setting stored
    /// through this key.
    /// </summary>
    public static string UserSettings(string key) => $"settings:user:{key}";
}
