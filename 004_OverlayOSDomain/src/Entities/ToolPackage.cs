using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a tool package (registered tool).
/// </summary>
public class ToolPackage
{
    /// <summary>
    /// Gets the unique identifier for this tool type.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the package ID (e.g., "com.overlayos.clock").
    /// </summary>
    public string PackageId { get; private set; } = null!;

    /// <summary>
    /// Gets the tool key (short identifier, e.g., "clock").
    /// </summary>
    public string ToolKey { get; private set; } = null!;

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string DisplayName { get; private set; } = null!;

    /// <summary>
    /// Gets the description.
    /// </summary>
    public string Description { get; private set; } = null!;

    /// <summary>
    /// Gets the version.
    /// </summary>
    public SemanticVersion Version { get; private set; } = null!;

    /// <summary>
    /// Gets the author information.
    /// </summary>
    public ToolAuthor Author { get; private set; } = null!;

    /// <summary>
    /// Gets the source of this tool.
    /// </summary>
    public ToolSource Source { get; private set; }

    /// <summary>
    /// Gets the category.
    /// </summary>
    public ToolCategory Category { get; private set; }

    /// <summary>
    /// Gets the icon path or identifier.
    /// </summary>
    public string? Icon { get; private set; }

    /// <summary>
    /// Gets the default width in pixels.
    /// </summary>
    public int DefaultWidth { get; private set; }

    /// <summary>
    /// Gets the default height in pixels.
    /// </summary>
    public int DefaultHeight { get; private set; }

    /// <summary>
    /// Gets the minimum app version required, or null when the package names none.
    /// </summary>
    public SemanticVersion? MinAppVersion { get; private set; }

    /// <summary>
    /// Gets the tags for search/filtering.
    /// </summary>
    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the preview image URLs (for marketplace).
    /// </summary>
    public IReadOnlyList<string> PreviewImages { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets whether this tool has settings.
    /// </summary>
    public bool HasSettings { get; private set; }

    /// <summary>
    /// Gets whether this tool is enabled.
    /// </summary>
    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Gets the installation date.
    /// </summary>
    public DateTime InstalledAt { get; private set; }

    /// <summary>
    /// Gets the last updated date.
    /// </summary>
    public DateTime? UpdatedAt { get; private set; }

    /// <summary>
    /// Gets the installation path (if external).
    /// </summary>
    public string? InstallPath { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private ToolPackage()
    {
        // Empty-but-non-null defaults for a materialized entity; a 1.0.0 version and the unknown
        // author stand in until stored values load.
        PackageId = string.Empty;
        ToolKey = string.Empty;
        DisplayName = string.Empty;
        Description = string.Empty;
        Version = new SemanticVersion(1, 0, 0);
        Author = ToolAuthor.Unknown;
        Tags = Array.Empty<string>();
        PreviewImages = Array.Empty<string>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolPackage"/> class.
    /// </summary>
    /// <param name="id">The unique identifier.</param>
    /// <param name="packageId">The package ID.</param>
    /// <param name="toolKey">The tool key.</param>
    /// <param name="displayName">The display name.</param>
    /// <param name="description">The description.</param>
    /// <param name="version">The version.</param>
    /// <param name="options">Additional options.</param>
    public ToolPackage(
        Guid id,
        string packageId,
        string toolKey,
        string displayName,
        string description,
        SemanticVersion version,
        ToolPackageOptions options)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            throw new ArgumentException("Package ID is required.", nameof(packageId));
        }

        if (string.IsNullOrWhiteSpace(toolKey))
        {
            throw new ArgumentException("Tool key is required.", nameof(toolKey));
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("Display name is required.", nameof(displayName));
        }

        ArgumentNullException.ThrowIfNull(options);

        Id = id;
        // Package id and tool key are trimmed and lower-cased, so " Clock " and "clock" give the
        // same key; compare against the normalized form.
        PackageId = packageId.Trim().ToLowerInvariant();
        ToolKey = toolKey.Trim().ToLowerInvariant();
        DisplayName = displayName.Trim();
        // A null or whitespace description becomes an empty string rather than failing, unlike the
        // three required arguments above.
        Description = description?.Trim() ?? string.Empty;
        Version = version;
        // A null author falls back to ToolAuthor.Unknown here, while CreateBuiltIn supplies
        // ToolAuthor.BuiltIn before reaching this line.
        Author = options.Author ?? ToolAuthor.Unknown;
        Source = options.Source;
        Category = options.Category;
        Icon = options.Icon;
        // Zero or negative sizes fall back to 300 by 200, so an options object with DefaultWidth =
        // 0 still yields a usable width of 300.
        DefaultWidth = options.DefaultWidth > 0 ? options.DefaultWidth : 300;
        DefaultHeight = options.DefaultHeight > 0 ? options.DefaultHeight : 200;
        // Options that leave MinAppVersion unset give a package with no minimum (null).
        MinAppVersion = options.MinAppVersion;
        // Tags passed here are kept as given, without the trimming and lower-casing that SetTags
        // applies.
        Tags = options.Tags ?? Array.Empty<string>();
        PreviewImages = options.PreviewImages ?? Array.Empty<string>();
        HasSettings = options.HasSettings;
        // Every newly constructed package starts enabled, and InstalledAt is stamped in UTC at
        // construction time.
        IsEnabled = true;
        InstalledAt = DateTime.UtcNow;
        InstallPath = options.InstallPath;
    }

    /// <summary>
    /// Creates a new built-in tool package.
    /// </summary>
    public static ToolPackage CreateBuiltIn(
        string toolKey,
        string displayName,
        string description,
        ToolCategory category,
        ToolPackageOptions? options = null)
    {
        // A null options object is replaced so the copy below can read caller values without null
        // checks.
        options ??= new ToolPackageOptions();

        // Options are init-only, so a fresh object is built to force Source to BuiltIn and to use
        // the category argument, whatever the caller passed for those two.
        options = new ToolPackageOptions
        {
            Author = options.Author ?? ToolAuthor.BuiltIn,
            Source = ToolSource.BuiltIn,
            Category = category,
            Icon = options.Icon,
            DefaultWidth = options.DefaultWidth,
            DefaultHeight = options.DefaultHeight,
            MinAppVersion = options.MinAppVersion,
            Tags = options.Tags,
            PreviewImages = options.PreviewImages,
            HasSettings = options.HasSettings,
            InstallPath = options.InstallPath
        };

        // The package id is derived from the trimmed key, so " clock" becomes "com.overlayos.clock";
        // capitals in the key are lower-cased by the constructor. Built-in packages always start
        // at version 1.0.0 with a new random id.
        return new ToolPackage(
            Guid.NewGuid(),
            $"com.overlayos.{toolKey?.Trim()}",
            toolKey,
            displayName,
            description,
            new SemanticVersion(1, 0, 0),
            options);
    }

    /// <summary>
    /// Updates the version of this tool package.
    /// </summary>
    public void UpdateVersion(SemanticVersion newVersion, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(newVersion);

        // Versions only move forward; an equal version is rejected as well, so re-applying the
        // current version throws.
        if (newVersion <= Version)
        {
            throw new ArgumentException("New version must be greater than current version.", nameof(newVersion));
        }

        Version = newVersion;
        // UpdatedAt is set only on a successful version change, not by the other setters.
        UpdatedAt = DateTime.UtcNow;

        // A null or blank description keeps the existing one instead of clearing it.
        if (!string.IsNullOrWhiteSpace(description))
        {
            Description = description.Trim();
        }
    }

    /// <summary>
    /// Enables or disables this tool.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
    }

    /// <summary>
    /// Updates the icon for this tool.
    /// </summary>
    public void SetIcon(string? icon)
    {
        Icon = icon;
    }

    /// <summary>
    /// Updates the default size for this tool.
    /// </summary>
    public void SetDefaultSize(int width, int height)
    {
        // Unlike the constructor, which silently falls back to 300 by 200, this setter throws on a
        // zero or negative size.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("Size must be positive.");
        }

        DefaultWidth = width;
        DefaultHeight = height;
    }

    /// <summary>
    /// Updates the tags for this tool.
    /// </summary>
    public void SetTags(IEnumerable<string>? tags)
    {
        // Blank entries are dropped and the rest trimmed and lower-cased, so [" Time ", "", null]
        // becomes ["time"]; duplicates are kept. A null argument clears the tags.
        Tags = tags?.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToLowerInvariant())
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// Gets whether this tool can be uninstalled.
    /// </summary>
    public static bool CanUninstall => true; // All tools can be uninstalled

    /// <summary>
    /// Updates the installation path.
    /// </summary>
    public void SetInstallPath(string? path)
    {
        InstallPath = path;
    }
}

/// <summary>
/// Options for creating a ToolPackage.
/// </summary>
public class ToolPackageOptions
{
    /// <summary>
    /// Gets the author information.
    /// </summary>
    public ToolAuthor? Author { get; init; }

    /// <summary>
    /// Gets the source.
    /// </summary>
    public ToolSource Source { get; init; } = ToolSource.BuiltIn;

    /// <summary>
    /// Gets the category.
    /// </summary>
    public ToolCategory Category { get; init; } = ToolCategory.General;

    /// <summary>
    /// Gets the icon path or identifier.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Gets the default width in pixels.
    /// </summary>
    public int DefaultWidth { get; init; } = 300;

    /// <summary>
    /// Gets the default height in pixels.
    /// </summary>
    public int DefaultHeight { get; init; } = 200;

    /// <summary>
    /// Gets the minimum app version required.
    /// </summary>
    public SemanticVersion? MinAppVersion { get; init; }

    /// <summary>
    /// Gets the tags for search/filtering.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>
    /// Gets the preview image URLs.
    /// </summary>
    public IReadOnlyList<string>? PreviewImages { get; init; }

    /// <summary>
    /// Gets whether this tool has settings.
    /// </summary>
    public bool HasSettings { get; init; }

    /// <summary>
    /// Gets the installation path.
    /// </summary>
    public string? InstallPath { get; init; }
}
