using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace OverlayOS.Services;

/// <summary>
/// The kind of a toast.
/// </summary>
public enum ToastType
{
    /// <summary>Information.</summary>
    Info,

    /// <summary>Something worked.</summary>
    Success,

    /// <summary>Something needs attention.</summary>
    Warning,

    /// <summary>Something failed.</summary>
    Error
}

/// <summary>
/// One toast shown in the shell window.
/// </summary>
/// <param name="Message">The text.</param>
/// <param name="Type">The kind.</param>
public sealed record ToastMessage(string Message, ToastType Type);

/// <summary>
/// Shows short, non-modal messages in the shell window (see ShellWindow.BindToastHost); each
/// disappears after a few seconds. Every instance shows its toasts in the one shared list.
/// </summary>
public sealed class ToastNotificationService(Dispatcher dispatcher) : IUserNotificationService
{
    private static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(4);

    private static readonly ObservableCollection<ToastMessage> SharedToasts = new();

    /// <summary>Gets the toasts on show, shared by every instance.</summary>
    public ObservableCollection<ToastMessage> Toasts => SharedToasts;

    /// <summary>Shows a toast; callable from any thread.</summary>
    public void Show(string message, ToastType type)
    {
        dispatcher.BeginInvoke(() =>
        {
            var toast = new ToastMessage(message, type);
            Toasts.Add(toast);
            var timer = new DispatcherTimer(DisplayTime, DispatcherPriority.Normal, (sender, _) =>
            {
                ((DispatcherTimer)sender!).Stop();
                Toasts.Remove(toast);
            }, dispatcher);
            timer.Start();
        });
    }

    /// <inheritdoc />
    public void ShowInfo(string message, string title) => Show($"{title}: {message}", ToastType.Info);
}
