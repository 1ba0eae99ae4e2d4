using System.Windows;
using System.Windows.Media;

namespace OverlayOS.Tools;

/// <summary>
/// Base class for tool windows.
/// Provides common window styling and behavior for all tool types.
/// </summary>
public abstract class ToolWindowBase : Window
{
    public abstract string ToolKey { get; }

    protected ToolWindowBase()
    {
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle None before AllowsTransparency can be true, so the previous
        // assignment must stay first.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
    }
}
