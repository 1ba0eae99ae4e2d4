using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a tool package installed on this machine.
/// </summary>
public class InstalledTool
{
    /// <summary>
    /// Gets the unique identifier of this installation.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the id of the installed <see cref="ToolPackage"/>.
    /// </summary>
    public Guid PackageId { get; private set; }

    /// <summary>
    /// Gets the tool key.
    /// </summary>
    public string ToolKey { get; private set; } = null!;

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string DisplayName { get; private set; } = null!;

    /// <summary>
    /// Gets the source of the tool.
    /// </summary>
    public ToolSource Source { get; private set; }

    /// <summary>
    /// Gets the installed version.
    /// </summary>
    public SemanticVersion InstalledVersion { get; private set; } = null!;

    /// <summary>
    /// Gets the folder the tool's files live in.
    /// </summary>
    public string? InstallPath { get; private set; }

    /// <summary>
    /// Gets whether the tool is enabled.
    /// </summary>
    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Gets whether the user marked the tool as a favorite.
    /// </summary>
    public bool IsFavorite { get; private set; }

    /// <summary>
    /// Gets when the tool was last used.
    /// </summary>
    public DateTime? LastUsedAt { get; private set; }

    /// <summary>
    /// Gets the position of the tool in ordered lists.
    /// </summary>
    public int SortOrder { get; private set; }

    /// <summary>
    /// Gets whether a newer version is available.
    /// </summary>
    public bool HasUpdate { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private InstalledTool()
    {
        ToolKey = string.Empty;
        DisplayName = string.Empty;
        InstalledVersion = new SemanticVersion(1, 0, 0);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstalledTool"/> class.
    /// </summary>
    public InstalledTool(Guid id, Guid packageId, string toolKey, string displayName, ToolSource source, SemanticVersion version)
    {
        if (string.IsNullOrWhiteSpace(toolKey))
        {
            throw new ArgumentException("Tool key is required.", nameof(toolKey));
        }

        ArgumentNullException.ThrowIfNull(version);

        Id = id;
        PackageId = packageId;
        ToolKey = toolKey.Trim().ToLowerInvariant();
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? ToolKey : displayName.Trim();
        Source = source;
        InstalledVersion = version;
        IsEnabled = true;
    }

    /// <summary>
    /// Records the folder the tool's files live in.
    /// </summary>
    public void SetInstallPath(string? path)
    {
        InstallPath = path;
    }

    /// <summary>
    /// Records a newly installed version; the update flag is cleared.
    /// </summary>
    public void UpdateVersion(SemanticVersion version)
    {
        ArgumentNullException.ThrowIfNull(version);
        InstalledVersion = version;
        HasUpdate = false;
    }
}
