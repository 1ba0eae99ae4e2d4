/*
 * Wraps one ToolPermission for display in a grant list, with a toggleable grant flag and fixed
 * label, description, risk text and colour derived from the permission's risk level.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.ViewModels;

public partial class PermissionItem(ToolPermission permission) : ObservableObject
{
    /// <summary>
    /// Every permission starts out granted until the user unticks it.
    /// </summary>
    [ObservableProperty]
    private bool _isGranted = true;

    /// <summary>
    /// These values are computed once, when the item is constructed.
    /// </summary>
    public ToolPermission Permission { get; } = permission;
    public string DisplayName { get; } = permission.GetDisplayName();
    public string Description { get; } = permission.GetDescription();
    public PermissionRiskLevel RiskLevel { get; } = permission.GetRiskLevel();
    /// <summary>
    /// Any risk level outside the four listed maps to "None".
    /// </summary>
    public string RiskLevelDisplay => RiskLevel switch
    {
        PermissionRiskLevel.Low => "Low Risk",
        PermissionRiskLevel.Medium => "Medium Risk",
        PermissionRiskLevel.High => "High Risk",
        PermissionRiskLevel.Critical => "Critical Risk",
        _ => "None"
    };

    /// <summary>
    /// Colours are hex strings. Unlisted levels get grey.
    /// </summary>
    public string RiskColor => RiskLevel switch
    {
        PermissionRiskLevel.Low => "#4CAF50",
        PermissionRiskLevel.Medium => "#FF9800",
        PermissionRiskLevel.High => "#F44336",
        PermissionRiskLevel.Critical => "#9C27B0",
        _ => "#9E9E9E"
    };
}
