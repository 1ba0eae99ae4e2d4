using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Domain.Entities;

/// <summary>
/// Options for creating a ToolCatalogEntry.
/// </summary>
public class ToolCatalogEntryOptions
{
    /// <summary>
    /// Gets the author information.
    /// </summary>
    public required ToolAuthor Author { get; init; }

    /// <summary>
    /// Gets the category.
    /// </summary>
    public required ToolCategory Category { get; init; }

    /// <summary>
    /// Gets the full description.
    /// </summary>
    public string? FullDescription { get; init; }

    /// <summary>
    /// Gets the icon URL.
    /// </summary>
    public string? IconUrl { get; init; }

    /// <summary>
    /// Gets the preview image URLs.
    /// </summary>
    public IReadOnlyList<string>? PreviewUrls { get; init; }

    /// <summary>
    /// Gets the file size in bytes.
    /// </summary>
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Gets the tags.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>
    /// Gets the download count.
    /// </summary>
    public long DownloadCount { get; init; }

    /// <summary>
    /// Gets the rating.
    /// </summary>
    public double Rating { get; init; }

    /// <summary>
    /// Gets the rating count.
    /// </summary>
    public int RatingCount { get; init; }

    /// <summary>
    /// Gets when the tool was published.
    /// </summary>
    public DateTime? PublishedAt { get; init; }

    /// <summary>
    /// Gets when the tool was last updated.
    /// </summary>
    public DateTime? LastUpdatedAt { get; init; }

    /// <summary>
    /// Gets the minimum app version required.
    /// </summary>
    public SemanticVersion? MinAppVersion { get; init; }

    /// <summary>
    /// Gets whether this tool is featured.
    /// </summary>
    public bool IsFeatured { get; init; }

    /// <summary>
    /// Gets whether this tool is verified.
    /// </summary>
    public bool IsVerified { get; init; }
}
