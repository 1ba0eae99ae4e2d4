using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Tools;

/// <summary>
/// Describes a tool that can be displayed in the catalog and launched.
/// Supports both built-in tools and community tools.
/// </summary>
public sealed class ToolDescriptor
{
    /// <summary>
    /// Unique identifier/key for the tool (e.g., "clipboard", "snipping").
    /// For community tools, this is the ToolKey from the package manifest.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Human-readable display name (e.g., "Clipboard Manager", "Snipping Tool").
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Short description of what the tool does.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Default window size for the tool window.
    /// </summary>
    public (int Width, int Height) DefaultSize { get; init; } = (300, 200);

    /// <summary>
    /// Category for organizing tools in the catalog.
    /// </summary>
    public ToolCategory Category { get; init; }

    /// <summary>
    /// Icon name/path for the tool (optional).
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Path to the preview screenshot image file (optional).
    /// </summary>
    public string? PreviewImagePath { get; init; }
    
    /// <summary>
    /// Whether this tool is currently available/installed.
    /// </summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// Source of the tool (built-in, bundled, or community).
    /// </summary>
    public ToolSource Source { get; init; }

    /// <summary>
    /// Package ID for community tools (e.g., "com.overlayos.clipboard").
    /// </summary>
    public string? PackageId { get; init; }

    /// <summary>
    /// Database Package ID for tracking installation in the database.
    /// </summary>
    public Guid? DatabasePackageId { get; init; }
    
    /// <summary>
    /// Author name for community tools.
    /// </summary>
    public string? Author { get; init; }
    
    /// <summary>
    /// Version of the tool.
    /// </summary>
    public string? Version { get; init; }
    
    /// <summary>
    /// Installation path for community tools.
    /// </summary>
    public string? InstallPath { get; init; }
}
