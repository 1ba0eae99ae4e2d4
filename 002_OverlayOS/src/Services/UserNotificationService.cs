using System.Windows;

namespace OverlayOS.Services;

/// <summary>
///     Service for displaying user notifications and messages.
///     Provides a simple interface for showing information, warnings, and errors to the user.
/// </summary>
public class UserNotificationService : IUserNotificationService
{
    /// <summary>
    ///     Displays an informational notification to the user.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <param name="title">The title of the notification window.</param>
    public void ShowInfo(string message, string title)
    {
        // The box is modal, so this returns only after the user presses OK. Call it on the UI
        // thread.
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
