/*
 * Records shaped for reading package manifest JSON, with nested records for author, default size
 * and settings; every string and object property is nullable, so a missing field arrives as null.
 */
namespace OverlayOS.Infrastructure.Packages;

#region JSON DTOs for package manifests

internal sealed record OrphanedManifestDto
{
    public string? PackageId { get; init; }
    public string? ToolKey { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? Version { get; init; }
    public OrphanedAuthorDto? Author { get; init; }
    public string? Category { get; init; }
    public string? Icon { get; init; }
    public string? Entry { get; init; }
    public string[]? Tags { get; init; }
    public OrphanedSizeDto? DefaultSize { get; init; }
    public OrphanedSettingsDto? Settings { get; init; }
}

internal sealed record OrphanedAuthorDto
{
    public string? Name { get; init; }
    public string? Url { get; init; }
    public string? Email { get; init; }
}

internal sealed record OrphanedSizeDto
{
    /// <summary>
    /// Width and Height are plain ints, so a manifest without them yields 0 rather than null.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
}

internal sealed record OrphanedSettingsDto
{
    public bool HasSettings { get; init; }
}

#endregion
