/*
 * Defines the shape of a tool manifest: ToolManifest holds the top-level fields and nests
 * ToolSize, ToolPreview and ToolAuthor, none of which have default values.
 */
using System.Collections.Generic;

namespace OverlayOS.ViewModels;

public class ToolManifest
{
    public string PackageId { get; set; }
    public string ToolKey { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string Version { get; set; }
    public string Category { get; set; }
    public string Entry { get; set; }

    /// <summary>
    /// Stays null unless assigned; Width and Height default to 0 when unset.
    /// </summary>
    public ToolSize DefaultSize { get; set; }
    public ToolPreview Preview { get; set; }
    public ToolAuthor Author { get; set; }
}

public class ToolAuthor
{
    public string Name { get; set; }
    public string Email { get; set; }
    public string Url { get; set; } // e.g. GitHub profile
}

public class ToolSize
{
    public int Width { get; set; }
    public int Height { get; set; }
}

public class ToolPreview
{
    public string Static { get; set; }   // e.g. "preview.png"
    public string Animated { get; set; } // e.g. "preview.gif"
    /// <summary>
    /// Has no initializer, so it stays null unless assigned.
    /// </summary>
    public List<string> Screenshots { get; set; } // e.g. ["shot1.png", "shot2.png"]
}
