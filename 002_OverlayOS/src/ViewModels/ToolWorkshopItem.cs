using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.ViewModels;

/// <summary>
/// Represents a tool in the Tool Workshop UI
/// Used for both catalog browsing and installed tools
/// </summary>
public partial class ToolWorkshopItem : ObservableObject
{
    // ===== Identity =====

    /// <summary>
    /// Package ID from marketplace (e.g., "com.overlayos.clipboard")
    /// </summary>
    public required string PackageId { get; init; }

    /// <summary>
    /// Display name (e.g., "Clipboard Manager")
    /// </summary>
    public required string Name { get; init; }

    // ===== Metadata =====

    /// <summary>
    /// Short description of what the tool does
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Category for filtering
    /// </summary>
    public required ToolCategory Category { get; init; }

    /// <summary>
    /// Category label for display (matches Category but as string for simplicity)
    /// </summary>
    public required string CategoryLabel { get; init; }

    /// <summary>
    /// Background color for preview thumbnail (e.g., "#6C5CE7")
    /// </summary>
    public required string PreviewColor { get; init; }

    /// <summary>
    /// Icon text to display in preview (e.g., "📋", "🧮")
    /// </summary>
    public required string PreviewIcon { get; init; }

    /// <summary>
    /// Preview image URL for the tool card (e.g., "https://host/images/preview.png")
    /// </summary>
    public string? PreviewImageUrl { get; set; }

    /// <summary>
    /// Optional animated preview file path inside tool.
    /// </summary>
    public string? AnimatedPreviewPath { get; set; }

    // ===== Author & Version =====

    /// <summary>
    /// Tool creator name
    /// </summary>
    public required string Author { get; init; }

    /// <summary>
    /// Current version (e.g., "2.1.0")
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Label for the update action, including the installed version when known.
    /// </summary>
    public string UpdateLabel =>
        string.IsNullOrWhiteSpace(InstalledVersion)
            ? $"Update to {Version}"
            : $"Update {InstalledVersion} -> {Version}";

    /// <summary>Whether the tool is currently running</summary>
    [ObservableProperty] private bool _isRunning;

    /// <summary>
    /// Screenshot URLs for the tool
    /// </summary>
    public List<string> Screenshots { get; set; } = new();

    // ===== Statistics =====

    /// <summary>
    /// Download count (total installs)
    /// </summary>
    public required long DownloadCount { get; init; }

    /// <summary>
    /// Formatted download count for display (e.g., "234K")
    /// </summary>
    public string DownloadCountDisplay
    {
        // Thresholds are decimal (1,000 and 1,000,000). The scaled branches format with the
        // current culture, but the plain count uses the invariant culture.
        get
        {
            var count = DownloadCount;
            // Rounding happens after the threshold test. For example, 234,567 gives "234.6K", but
            // 999,999 gives "1000.0K", not "1.0M". Negative counts fall to the last branch and
            // print unchanged.
            return count switch
            {
                >= 1000000 => $"{count / 1000000.0:F1}M",
                >= 1000 => $"{count / 1000.0:F1}K",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };
        }
    }

    // ===== Download Info =====

    /// <summary>
    /// Download URL (presigned URL from MinIO or direct path)
    /// </summary>
    public required string DownloadUrl { get; init; }

    /// <summary>
    /// File size in bytes
    /// </summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>
    /// Formatted file size for display (e.g., "12.3 KB", "1.2 MB")
    /// </summary>
    public string FileSizeDisplay
    {
        // Thresholds are binary: 1024 and 1,048,576 (1024 × 1024). There is no larger unit, so
        // 2,147,483,648 bytes shows as "2048.0 MB".
        get
        {
            // For example, 12,595 bytes gives 12595 / 1024 = 12.3 KB, and 1,572,864 bytes gives
            // "1.5 MB". Anything under 1024 shows as whole bytes, such as "512 B".
            return FileSizeBytes switch
            {
                >= 1048576 => $"{FileSizeBytes / 1048576.0:F1} MB",
                >= 1024 => $"{FileSizeBytes / 1024.0:F1} KB",
                _ => $"{FileSizeBytes} B"
            };
        }
    }

    // ===== Installation State =====

    /// <summary>
    /// Whether this tool is currently installed locally
    /// </summary>
    [ObservableProperty] private bool _isInstalled;

    /// <summary>
    /// Whether this item is selected in the catalog browser
    /// (not the installed filter)
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Whether installation is currently in progress
    /// </summary>
    [ObservableProperty] private bool _isInstalling;

    /// <summary>
    /// Installation progress percentage (0-100)
    /// </summary>
    [ObservableProperty] private int _installProgress;

    /// <summary>
    /// Current operation status (e.g., "Downloading...", "Extracting...", "Loading...")
    /// </summary>
    [ObservableProperty] private string? _installStatus;

    /// <summary>
    /// Path to cached preview image (local file path, not URL)
    /// </summary>
    [ObservableProperty] private string? _cachedPreviewPath;

    /// <summary>
    /// Whether preview is currently being loaded
    /// </summary>
    [ObservableProperty] private bool _isLoadingPreview;

    /// <summary>
    /// Whether a newer marketplace package is available for this installed tool.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateLabel))]
    private bool _isUpdateAvailable;

    /// <summary>
    /// Currently installed version when it differs from the catalog item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateLabel))]
    private string? _installedVersion;
}
