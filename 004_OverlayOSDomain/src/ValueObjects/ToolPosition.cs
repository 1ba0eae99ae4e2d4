namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// The screen position of a tool window, in pixels.
/// </summary>
public sealed record ToolPosition(int X, int Y);
