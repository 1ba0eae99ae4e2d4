namespace OverlayOS.Services;

/// <summary>
/// Hands the shell window to the services that need it.
/// </summary>
public sealed class ShellWindowService(ShellWindow shellWindow) : IShellWindowService
{
    /// <summary>Gets the shell window.</summary>
    public ShellWindow ShellWindow { get; } = shellWindow;
}
