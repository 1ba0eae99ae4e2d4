namespace OverlayOS.Tools;

/// <summary>
/// Where a hosted tool window opens and how large it is.
/// </summary>
/// <param name="Id">The window's id.</param>
/// <param name="Left">Left edge in pixels.</param>
/// <param name="Top">Top edge in pixels.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="IsLocked">Whether the window is locked in place (every caller passes false).</param>
public sealed record ToolWindowInit(Guid Id, double Left, double Top, double Width, double Height, bool IsLocked);
