/*
 * Wraps WPF automation and keyboard-navigation attached properties for overlay elements, and
 * computes colour contrast. AnnounceToScreenReader writes text into an element and then raises a
 * live-region event, which screen readers act on once SetLiveRegion has marked that element. The
 * contrast path runs from CalculateContrastRatio through GetRelativeLuminance to
 * GetLuminanceComponent, and MeetsWcagAA judges the resulting ratio.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;

namespace OverlayOS.Helpers;

public static class AccessibilityHelper
{
    public static void SetAutomationProperties(UIElement element, string name, string? helpText = null)
    {
        AutomationProperties.SetName(element, name);
        if (!string.IsNullOrEmpty(helpText))
        {
            AutomationProperties.SetHelpText(element, helpText);
        }
    }

    public static void SetAutomationId(UIElement element, string id)
    {
        AutomationProperties.SetAutomationId(element, id);
    }

    public static void SetLiveRegion(UIElement element, AutomationLiveSetting liveSetting)
    {
        AutomationProperties.SetLiveSetting(element, liveSetting);
    }

    public static void SetKeyboardNavigation(UIElement container, KeyboardNavigationMode navigationMode = KeyboardNavigationMode.Cycle)
    {
        // Applies one mode to both Tab and arrow-key movement; the default Cycle wraps focus
        // around inside the container.
        KeyboardNavigation.SetTabNavigation(container, navigationMode);
        KeyboardNavigation.SetDirectionalNavigation(container, navigationMode);
    }

    public static void SetAsFirstTabStop(UIElement element)
    {
        KeyboardNavigation.SetTabIndex(element, 0);
    }

    public static void RemoveFromTabOrder(UIElement element)
    {
        KeyboardNavigation.SetIsTabStop(element, false);
    }

    public static bool FocusElement(UIElement element)
    {
        return element.Focus();
    }

    public static void AnnounceToScreenReader(FrameworkElement element, string message)
    {
        switch (element)
        {
            // Only a TextBlock or a ContentControl receives the message; any other element falls
            // through and raises the event with its current content.
            case System.Windows.Controls.TextBlock textBlock:
                textBlock.Text = message;
                break;
            case System.Windows.Controls.ContentControl contentControl:
                contentControl.Content = message;
                break;
        }

        // FromElement returns null when no automation peer has been created for the element yet,
        // and then no event is raised.
        var peer = UIElementAutomationPeer.FromElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    public static bool IsHighContrastEnabled => SystemParameters.HighContrast;

    /// <summary>
    /// The returned action removes the callback again; call it when the registering window
    /// closes, or the static event keeps the callback alive.
    /// </summary>
    public static Action RegisterForHighContrastChanges(Action<bool> callback)
    {
        System.ComponentModel.PropertyChangedEventHandler handler = (s, e) =>
        {
            // StaticPropertyChanged fires for every SystemParameters property, so only the
            // HighContrast name triggers the callback, which is passed the current setting.
            if (e.PropertyName == "HighContrast")
            {
                callback(SystemParameters.HighContrast);
            }
        };
        SystemParameters.StaticPropertyChanged += handler;
        return () => SystemParameters.StaticPropertyChanged -= handler;
    }

    public static double CalculateContrastRatio(Color foreground, Color background)
    {
        var l1 = GetRelativeLuminance(foreground);
        var l2 = GetRelativeLuminance(background);
        var lighter = Math.Max(l1, l2);
        var darker = Math.Min(l1, l2);
        // The 0.05 offsets keep the denominator above zero: black on white gives (1 + 0.05) / (0 +
        // 0.05) = 21, and identical colours give 1.
        return (lighter + 0.05) / (darker + 0.05);
    }

    public static bool MeetsWcagAA(double ratio, bool isLargeText = false)
    {
        // Large text needs 3.0 and other text 4.5, so a ratio of 4.0 passes only when isLargeText
        // is true.
        return ratio >= (isLargeText ? 3.0 : 4.5);
    }

    private static double GetRelativeLuminance(Color color)
    {
        var r = GetLuminanceComponent(color.R / 255.0);
        var g = GetLuminanceComponent(color.G / 255.0);
        var b = GetLuminanceComponent(color.B / 255.0);
        return 0.2126 * r + 0.7152 * g + 0.0722 * b;
    }

    private static double GetLuminanceComponent(double value)
    {
        // Linearises an sRGB channel in the range 0–1: small values scale linearly (0.02 gives
        // about 0.00155), and larger ones follow the power curve (1.0 stays 1.0).
        return value <= 0.03928
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
