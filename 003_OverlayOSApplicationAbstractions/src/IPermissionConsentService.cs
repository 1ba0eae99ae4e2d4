namespace OverlayOS.Application.Abstractions;

using OverlayOS.Domain.ValueObjects;

/// <summary>Manages the permission consent flow when installing or enabling tools.</summary>
public partial interface IPermissionConsentService
{
    /// <summary>Asks the user to approve requested permissions. Returns granted subset and whether to remember.</summary>
    Task<PermissionConsentResult> RequestConsentAsync(
        Guid toolId,
        string toolName,
        ToolPermission requestedPermissions,
        string? reason = null);

    /// <summary>Gets already granted permissions for a tool.</summary>
    Task<ToolPermission> GetGrantedPermissionsAsync(Guid toolId);

    /// <summary>Revokes a specific permission for a tool.</summary>
    Task RevokeAsync(Guid toolId, ToolPermission permission);
}

public record PermissionConsentResult
{
    public bool IsGranted { get; init; }
    public ToolPermission GrantedPermissions { get; init; }
    public ToolPermission DeniedPermissions { get; init; }
    public bool RememberDecision { get; init; }
    public bool WasCancelled { get; init; }

    /// <summary>
    /// DeniedPermissions is always None here, even when the request asked for more than was
    /// granted.
    /// </summary>
    public static PermissionConsentResult Granted(ToolPermission permissions, bool remember = false)
        => new() { IsGranted = true, GrantedPermissions = permissions, DeniedPermissions = ToolPermission.None, RememberDecision = remember };

    /// <summary>
    /// Remember applies to denials as well, so a remembered denial can suppress later prompts.
    /// </summary>
    public static PermissionConsentResult Denied(ToolPermission permissions, bool remember = false)
        => new() { IsGranted = false, GrantedPermissions = ToolPermission.None, DeniedPermissions = permissions, RememberDecision = remember };

    /// <summary>
    /// Granted and Denied both stay None; WasCancelled marks that the user made no decision rather
    /// than a denial.
    /// </summary>
    public static PermissionConsentResult Cancelled()
        => new() { IsGranted = false, WasCancelled = true };

    /// <summary>
    /// IsGranted is true as soon as any flag was granted, so a caller must check GrantedPermissions
    /// before relying on one specific permission. For example, granting one flag and denying three
    /// still yields IsGranted true.
    /// </summary>
    public static PermissionConsentResult Partial(
        ToolPermission granted, ToolPermission denied, bool remember = false)
        => new()
        {
            IsGranted = granted != ToolPermission.None,
            GrantedPermissions = granted,
            DeniedPermissions = denied,
            RememberDecision = remember
        };
}
