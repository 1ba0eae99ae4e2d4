using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Domain.Entities;

/// <summary>
/// Represents a tool offered by the Workshop, as cached locally.
/// </summary>
public class ToolCatalogEntry
{
    /// <summary>
    /// Gets the unique identifier of the cached entry.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the package ID (e.g., "com.overlayos.clock").
    /// </summary>
    public string PackageId { get; private set; } = null!;

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string DisplayName { get; private set; } = null!;

    /// <summary>
    /// Gets the short description.
    /// </summary>
    public string ShortDescription { get; private set; } = null!;

    /// <summary>
    /// Gets the latest published version.
    /// </summary>
    public SemanticVersion LatestVersion { get; private set; } = null!;

    /// <summary>
    /// Gets the download endpoint.
    /// </summary>
    public string DownloadUrl { get; private set; } = null!;

    /// <summary>
    /// Gets the author information.
    /// </summary>
    public ToolAuthor Author { get; private set; } = null!;

    /// <summary>
    /// Gets the category.
    /// </summary>
    public ToolCategory Category { get; private set; }

    /// <summary>
    /// Gets the full description.
    /// </summary>
    public string? FullDescription { get; private set; }

    /// <summary>
    /// Gets the icon URL.
    /// </summary>
    public string? IconUrl { get; private set; }

    /// <summary>
    /// Gets the preview image URLs.
    /// </summary>
    public IReadOnlyList<string> PreviewUrls { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the file size in bytes.
    /// </summary>
    public long FileSizeBytes { get; private set; }

    /// <summary>
    /// Gets the tags.
    /// </summary>
    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the download count.
    /// </summary>
    public long DownloadCount { get; private set; }

    /// <summary>
    /// Gets the rating.
    /// </summary>
    public double Rating { get; private set; }

    /// <summary>
    /// Gets the rating count.
    /// </summary>
    public int RatingCount { get; private set; }

    /// <summary>
    /// Gets when the tool was published.
    /// </summary>
    public DateTime? PublishedAt { get; private set; }

    /// <summary>
    /// Gets when the tool was last updated.
    /// </summary>
    public DateTime? LastUpdatedAt { get; private set; }

    /// <summary>
    /// Gets the minimum app version required.
    /// </summary>
    public SemanticVersion? MinAppVersion { get; private set; }

    /// <summary>
    /// Gets whether this tool is featured.
    /// </summary>
    public bool IsFeatured { get; private set; }

    /// <summary>
    /// Gets whether this tool is verified.
    /// </summary>
    public bool IsVerified { get; private set; }

    /// <summary>
    /// Gets when this entry was last written to the local cache.
    /// </summary>
    public DateTime CachedAt { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private ToolCatalogEntry()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolCatalogEntry"/> class.
    /// </summary>
    public ToolCatalogEntry(
        Guid id,
        string packageId,
        string displayName,
        string shortDescription,
        SemanticVersion latestVersion,
        string downloadUrl,
        ToolCatalogEntryOptions options)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            throw new ArgumentException("Package ID is required.", nameof(packageId));
        }

        ArgumentNullException.ThrowIfNull(latestVersion);
        ArgumentNullException.ThrowIfNull(options);

        Id = id;
        PackageId = packageId.Trim();
        DisplayName = displayName;
        ShortDescription = shortDescription ?? string.Empty;
        LatestVersion = latestVersion;
        DownloadUrl = downloadUrl;
        Author = options.Author;
        Category = options.Category;
        FullDescription = options.FullDescription;
        IconUrl = options.IconUrl;
        PreviewUrls = options.PreviewUrls ?? Array.Empty<string>();
        FileSizeBytes = options.FileSizeBytes;
        Tags = options.Tags ?? Array.Empty<string>();
        DownloadCount = options.DownloadCount;
        Rating = options.Rating;
        RatingCount = options.RatingCount;
        PublishedAt = options.PublishedAt;
        LastUpdatedAt = options.LastUpdatedAt;
        MinAppVersion = options.MinAppVersion;
        IsFeatured = options.IsFeatured;
        IsVerified = options.IsVerified;
        CachedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Takes every value but the id from a newer copy of the same package's entry.
    /// </summary>
    public void UpdateFrom(ToolCatalogEntry source)
    {
        ArgumentNullException.ThrowIfNull(source);

        DisplayName = source.DisplayName;
        ShortDescription = source.ShortDescription;
        LatestVersion = source.LatestVersion;
        DownloadUrl = source.DownloadUrl;
        Author = source.Author;
        Category = source.Category;
        FullDescription = source.FullDescription;
        IconUrl = source.IconUrl;
        PreviewUrls = source.PreviewUrls;
        FileSizeBytes = source.FileSizeBytes;
        Tags = source.Tags;
        DownloadCount = source.DownloadCount;
        Rating = source.Rating;
        RatingCount = source.RatingCount;
        PublishedAt = source.PublishedAt;
        LastUpdatedAt = source.LastUpdatedAt;
        MinAppVersion = source.MinAppVersion;
        IsFeatured = source.IsFeatured;
        IsVerified = source.IsVerified;
        CachedAt = DateTime.UtcNow;
    }
}
