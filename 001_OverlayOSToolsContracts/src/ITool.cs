/*
 * Declares the members a tool implements: identifying strings, a WPF Window or UserControl,
 * lifecycle hooks and settings access.
 */
using System.Windows;
using System.Windows.Controls;

namespace OverlayOS.Tools.Contracts;

public interface ITool
{
    string ToolKey { get; }
    string DisplayName { get; }
    string Version { get; }
    bool HasOwnWindow { get; } 

    Window CreateWindow(); 
    UserControl GetView(); 

    void OnInitialize(); 
    void OnDispose(); 

    bool HasSettings { get; }
    void ShowSettings();
}
