/*
 * A single shared instance holds nine boolean user preferences and keeps them in a JSON file under
 * the user's application data folder. The constructor reads that file once. Setting any of the
 * nine properties then rewrites the whole file through its change hook and Save. The _isLoading
 * flag stops these hooks from saving while Load is copying the stored values in.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OverlayOS.ViewModels;

/// <summary>
/// Persists and exposes all user preferences for the Settings page.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Set only while Load assigns stored values, so change hooks skip Save. It is reset in the
    /// catch so a failed load cannot silence later saves.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Declared before Instance, and static fields initialize in text order, so the path already
    /// exists when the constructor calls Load.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OverlayOS", "ui-settings.json");

    /// <summary>
    /// Created before JsonOptions is initialized, so Save must not run during construction; the
    /// _isLoading guard in Load ensures it does not.
    /// </summary>
    public static SettingsViewModel Instance { get; } = new();

    private SettingsViewModel()
    {
        Load();
    }

    private void Load()
    {
        try
        {
            // A missing file, a JSON null or any read or parse exception leaves every property at
            // its field default.
            if (!File.Exists(SettingsPath)) return;
            var data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsPath));
            if (data is null) return;
            _isLoading = true;
            // General
            LaunchOnStartup = data.LaunchOnStartup;
            // Behaviour
            MinimizeToTray = data.MinimizeToTray;
            RestoreToolsOnStartup = data.RestoreToolsOnStartup;
            ShowToolLabels = data.ShowToolLabels;
            IsLiteModeEnabled = data.IsLiteModeEnabled;
            // Advanced
            HardwareAcceleration = data.HardwareAcceleration;
            AutoCheckUpdates = data.AutoCheckUpdates;
            EnableSync = data.EnableSync;
            ShowNotifications = data.ShowNotifications;
            _isLoading = false;
        }
        catch { _isLoading = false; }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Each save snapshots all nine values, so one change rewrites the complete file rather
            // than a single key.
            var data = new SettingsData
            {
                LaunchOnStartup = LaunchOnStartup,
                MinimizeToTray = MinimizeToTray,
                RestoreToolsOnStartup = RestoreToolsOnStartup,
                ShowToolLabels = ShowToolLabels,
                IsLiteModeEnabled = IsLiteModeEnabled,
                HardwareAcceleration = HardwareAcceleration,
                AutoCheckUpdates = AutoCheckUpdates,
                EnableSync = EnableSync,
                ShowNotifications = ShowNotifications,
            };
            // If writing fails, the property keeps its new value while the file keeps the old one,
            // and the failure is logged.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(data, JsonOptions));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to save settings to {Path}", SettingsPath);
        }
    }

    // ── All settings ─────────────────────────────────────────────────────────

    [ObservableProperty] private bool _launchOnStartup;

    // Behaviour
    [ObservableProperty] private bool _minimizeToTray = true;
    [ObservableProperty] private bool _restoreToolsOnStartup = true;
    [ObservableProperty] private bool _showToolLabels = true;
    [ObservableProperty] private bool _isLiteModeEnabled;

    // Advanced
    [ObservableProperty] private bool _hardwareAcceleration = true;
    [ObservableProperty] private bool _autoCheckUpdates = true;
    [ObservableProperty] private bool _enableSync = true;
    [ObservableProperty] private bool _showNotifications = true;



    // ── Auto-save on any setting change ──────────────────────────────────────

    partial void OnLaunchOnStartupChanged(bool value) { if (!_isLoading) Save(); }
    /// <summary>
    /// The generated setter calls these hooks only when the new value differs from the old, so
    /// assigning an unchanged value writes nothing.
    /// </summary>
    partial void OnMinimizeToTrayChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnRestoreToolsOnStartupChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnShowToolLabelsChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnIsLiteModeEnabledChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnHardwareAccelerationChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnAutoCheckUpdatesChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnEnableSyncChanged(bool value) { if (!_isLoading) Save(); }
    partial void OnShowNotificationsChanged(bool value) { if (!_isLoading) Save(); }

    // ── Persistence ───────────────────────────────────────────────────────────

    private sealed record SettingsData
    {
        /// <summary>
        /// Defaults mirror the field initializers, so a file lacking a key yields the same value as
        /// having no file at all. For example, a file without MinimizeToTray still loads true.
        /// </summary>
        public bool LaunchOnStartup { get; init; }
        public bool MinimizeToTray { get; init; } = true;
        public bool RestoreToolsOnStartup { get; init; } = true;
        public bool ShowToolLabels { get; init; } = true;
        public bool IsLiteModeEnabled { get; init; }
        public bool HardwareAcceleration { get; init; } = true;
        public bool AutoCheckUpdates { get; init; } = true;
        public bool EnableSync { get; init; } = true;
        public bool ShowNotifications { get; init; } = true;
    }

    /// <summary>
    /// Indented output only affects layout. Load reads it with default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
