using CommunityToolkit.Mvvm.Messaging.Messages;

namespace OverlayOS.ViewModels;

/// <summary>
/// Notifies subscribers that a tool has been installed.
/// </summary>
public sealed class ToolInstalledMessage(string packageId) : ValueChangedMessage<string>(packageId);

/// <summary>
/// Notifies subscribers that a tool has been uninstalled.
/// </summary>
public sealed class ToolUninstalledMessage(string packageId) : ValueChangedMessage<string>(packageId);
