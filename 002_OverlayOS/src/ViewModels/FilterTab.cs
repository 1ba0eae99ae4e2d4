using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.ViewModels;

/// <summary>
/// A Marketplace category tab; a null category shows every tool.
/// </summary>
public sealed class FilterTab(string label, ToolCategory? category)
{
    /// <summary>Gets the tab's label.</summary>
    public string Label { get; } = label;

    /// <summary>Gets the category the tab shows, or null for all.</summary>
    public ToolCategory? Category { get; } = category;
}
