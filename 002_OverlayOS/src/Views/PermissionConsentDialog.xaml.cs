using System.Windows;

namespace OverlayOS.Views;

/// <summary>
/// Asks the user which permissions a tool may use; bound to PermissionConsentDialogViewModel.
/// </summary>
public partial class PermissionConsentDialog : Window
{
    public PermissionConsentDialog()
    {
        InitializeComponent();
    }
}
