using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.ViewModels;
using OverlayOS.Views;

namespace OverlayOS.Services;

/// <summary>
/// Shows the permission consent dialog; this is what ServiceLocator hands PermissionConsentService.
/// </summary>
public static class PermissionConsentDialogService
{
    /// <summary>
    /// Shows the dialog on the UI thread and returns the user's answer; closing the window without
    /// one gives Cancelled.
    /// </summary>
    public static Task<PermissionConsentResult> ShowDialogAsync(
        string packageId, string toolName, ToolPermission requestedPermissions, SignerInfo? signerInfo)
    {
        return System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var viewModel = new PermissionConsentDialogViewModel();
            viewModel.Initialize(packageId, toolName, requestedPermissions, signerInfo);
            // WPF refuses an owner that has never been shown, and the shell starts hidden.
            var shell = System.Windows.Application.Current.MainWindow;
            var dialog = new PermissionConsentDialog
            {
                DataContext = viewModel,
                Owner = shell is { IsVisible: true } ? shell : null
            };
            viewModel.RequestClose += (_, _) => dialog.Close();
            dialog.ShowDialog();
            return viewModel.Result ?? PermissionConsentResult.Cancelled();
        }).Task;
    }
}
