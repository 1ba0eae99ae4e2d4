using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using OverlayOS.Services;
using OverlayOS.ViewModels;

namespace OverlayOS;

/// <summary>
/// The main window: page navigation, the current page and the toasts. Closing it only hides it;
/// the tray icon keeps the app running and its Exit ends it.
/// </summary>
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Selects the named navigation entry.
    /// </summary>
    public void SelectNav(string key)
    {
        NavList.SelectedItem = NavList.Items.Cast<string>().FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shows the service's toasts until they time out.
    /// </summary>
    public void BindToastHost(ToastNotificationService toastService)
    {
        ToastHost.ItemsSource = toastService.Toasts;
    }

    /// <inheritdoc />
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is string key && DataContext is ShellViewModel shell)
        {
            shell.NavigateTo(key);
        }
    }
}
