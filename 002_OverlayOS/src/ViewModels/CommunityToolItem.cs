/*
 * Represents one community tool in the view layer. Plain settable properties hold package and
 * manifest metadata, while each [ObservableProperty] field generates a change-notifying property
 * for previews and UI state. UpdateLabel is computed from HasUpdate, AvailableVersion and Version,
 * and it is re-announced whenever either of the first two changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace OverlayOS.ViewModels;

public partial class CommunityToolItem : ObservableObject
{
    public string PackageId { get; set; } = "";
    public string ToolKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string EntryFile { get; set; } = "";

    // --- PROPERTIES FROM MANIFEST ---
    public int DefaultWidth { get; set; }
    public int DefaultHeight { get; set; }
    public string AuthorName { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    public bool IsVerifiedPublisher { get; set; } = false;

    // Preview Paths
    [ObservableProperty]
    private string _previewImagePath;

    [ObservableProperty]
    private string _animatedPreviewPath;

    [ObservableProperty]
    private BitmapImage _previewImageSource;

    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check unless null is
    /// assigned later.
    /// </summary>
    [ObservableProperty]
    private List<string> _screenshots = new List<string>();

    // --- UI STATE ---
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isLaunching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateLabel))]
    private bool _hasUpdate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateLabel))]
    private string _availableVersion;

    /// <summary>
    /// Returns an empty string when there is no update, generic text when the available version is
    /// blank or whitespace, and otherwise both versions; for example, Version "1.0" with
    /// AvailableVersion "1.2" gives "Update 1.0 -&gt; 1.2".
    /// </summary>
    public string UpdateLabel
    {
        get
        {
            if (!HasUpdate)
                return string.Empty;

            if (string.IsNullOrWhiteSpace(AvailableVersion))
                return "Update available";

            return $"Update {Version} -> {AvailableVersion}";
        }
    }
}
