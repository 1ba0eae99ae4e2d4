using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for managing permission consents.
/// </summary>
public partial interface IPermissionConsentService
{
    /// <summary>
    /// Requests user consent for package permissions.
    /// </summary>
    Task<PermissionConsentResult> RequestConsentAsync(
        string packageId,
        string toolName,
        ToolPermission requestedPermissions,
        SignerInfo? signerInfo = null);

    /// <summary>
    /// Checks if a package has been granted consent.
    /// </summary>
    bool HasConsent(string packageId, ToolPermission permissions);

    /// <summary>
    /// Gets stored consent information for a package.
    /// </summary>
    StoredConsent? GetStoredConsent(string packageId);

    /// <summary>
    /// Revokes consent for a package.
    /// </summary>
    void RevokeConsent(string packageId);

    /// <summary>
    /// Revokes a specific permission for a package.
    /// </summary>
    void RevokePermissions(string packageId, ToolPermission permissions);

    /// <summary>
    /// Gets all stored consents.
    /// </summary>
    IReadOnlyList<StoredConsent> GetAllConsents();

    /// <summary>
    /// Clears all stored consents.
    /// </summary>
    void ClearAllConsents();

    /// <summary>
    /// Raised when consent state changes.
    /// </summary>
    event EventHandler<ConsentChangedEventArgs>? ConsentChanged;
}
