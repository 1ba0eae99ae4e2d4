/*
 * Backs a dialog that asks the user to allow or deny a tool's requested permissions. Initialize
 * fills the bound properties and builds one PermissionItem row per requested flag. One of four
 * commands then builds a PermissionConsentResult and raises RequestClose. The commands read only
 * the Permissions list, so Initialize must run first. The view binds to the properties
 * CommunityToolkit generates from the underscored fields, and the caller reads Result once
 * RequestClose fires.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.ViewModels;

/// <summary>
/// ViewModel for the permission consent dialog.
/// </summary>
public partial class PermissionConsentDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _toolName = string.Empty;
    
    [ObservableProperty]
    private string _packageId = string.Empty;
    
    [ObservableProperty]
    private bool _rememberDecision = true;
    
    [ObservableProperty]
    private bool _isSigned;
    
    [ObservableProperty]
    private string? _signerName;
    
    [ObservableProperty]
    private string? _signerOrganization;
    
    [ObservableProperty]
    private bool _hasHighRiskPermissions;
    
    public ObservableCollection<PermissionItem> Permissions { get; } = new();
    
    /// <summary>
    /// Stays null until a command runs; each command replaces it.
    /// </summary>
    public PermissionConsentResult? Result { get; private set; }
    
    public event EventHandler? RequestClose;
    
    public void Initialize(
        string packageId, 
        string toolName, 
        ToolPermission requestedPermissions,
        SignerInfo? signerInfo = null)
    {
        PackageId = packageId;
        ToolName = toolName;
        // Passing any signer counts as signed, even if its name fields are null.
        IsSigned = signerInfo != null;
        SignerName = signerInfo?.CommonName;
        SignerOrganization = signerInfo?.Organization;
        
        // Clearing first keeps the list from growing, and the high-risk flag from carrying over,
        // when the dialog is initialized again.
        Permissions.Clear();
        HasHighRiskPermissions = false;
        
        foreach (var permission in Enum.GetValues<ToolPermission>())
        {
            // HasFlag with a zero value is always true, so without this skip None would be listed
            // for every request.
            if (permission == ToolPermission.None)
                continue;
                
            if (requestedPermissions.HasFlag(permission))
            {
                var item = new PermissionItem(permission);
                Permissions.Add(item);
                
                // One row at High or above sets the flag, and nothing in the loop clears it again.
                if (item.RiskLevel >= PermissionRiskLevel.High)
                {
                    HasHighRiskPermissions = true;
                }
            }
        }
    }
    
    [RelayCommand]
    private void GrantAll()
    {
        var granted = ToolPermission.None;
        foreach (var item in Permissions)
        {
            item.IsGranted = true;
            granted |= item.Permission;
        }
        
        Result = new PermissionConsentResult
        {
            IsGranted = true,
            GrantedPermissions = granted,
            DeniedPermissions = ToolPermission.None,
            RememberDecision = RememberDecision
        };
        
        // Result is assigned before the event so a handler that closes the dialog can read it.
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
    
    [RelayCommand]
    private void GrantSelected()
    {
        var granted = ToolPermission.None;
        var denied = ToolPermission.None;
        
        foreach (var item in Permissions)
        {
            // Rows keep the state the user checked: rows A checked and B unchecked give granted A,
            // denied B and IsGranted true, while no checked rows give IsGranted false without
            // counting as a cancel.
            if (item.IsGranted)
            {
                granted |= item.Permission;
            }
            else
            {
                denied |= item.Permission;
            }
        }
        
        Result = new PermissionConsentResult
        {
            IsGranted = granted != ToolPermission.None,
            GrantedPermissions = granted,
            DeniedPermissions = denied,
            RememberDecision = RememberDecision
        };
        
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
    
    [RelayCommand]
    private void DenyAll()
    {
        var denied = ToolPermission.None;
        foreach (var item in Permissions)
        {
            // Unchecks every row so the view matches the denial.
            item.IsGranted = false;
            denied |= item.Permission;
        }
        
        Result = new PermissionConsentResult
        {
            IsGranted = false,
            GrantedPermissions = ToolPermission.None,
            DeniedPermissions = denied,
            RememberDecision = RememberDecision
        };
        
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
    
    [RelayCommand]
    private void Cancel()
    {
        // Only the cancel flag is set; the granted, denied and remember fields keep the result
        // type's defaults.
        Result = new PermissionConsentResult
        {
            IsGranted = false,
            WasCancelled = true
        };
        
        RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
