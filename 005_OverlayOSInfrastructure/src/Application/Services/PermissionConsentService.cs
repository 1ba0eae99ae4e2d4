/*
 * Decides which permission flags a tool package may use by combining a per-package record of
 * granted and denied flags with an injected dialog callback. RequestConsentAsync answers from the
 * record when every requested flag was decided before. Otherwise it asks the dialog and, if the
 * user chose to remember, merges the answer into the record. Every load and save of the record
 * file runs under one lock, and ConsentChanged is raised only after that lock is released.
 */
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Security;

namespace OverlayOS.Application.Services;

/// <summary>
/// Asks the user, through the dialog it is handed, which permissions a tool may use; remembered
/// decisions are kept as StoredConsent records in %LocalAppData%/OverlayOS/consents.json and
/// answered without asking again. The Guid-keyed members use the same store, keyed by the id's text.
/// </summary>
public sealed class PermissionConsentService : IPermissionConsentService
{
    private readonly ILogger<PermissionConsentService> _logger;
    /// <summary>
    /// Receives the package id, tool name, requested flags and signer details; its result reaches
    /// the caller unchanged.
    /// </summary>
    private readonly Func<string, string, ToolPermission, SignerInfo?, Task<PermissionConsentResult>> _showDialog;
    private readonly UserDataFile<List<StoredConsent>> _file = new("consents.json");
    /// <summary>
    /// Guards each load-modify-save of the record file so that concurrent callers do not overwrite
    /// each other's changes.
    /// </summary>
    private readonly object _lock = new();

    public PermissionConsentService(
        ILogger<PermissionConsentService> logger,
        Func<string, string, ToolPermission, SignerInfo?, Task<PermissionConsentResult>> showDialog)
    {
        _logger = logger;
        _showDialog = showDialog;
    }

    public event EventHandler<ConsentChangedEventArgs>? ConsentChanged;

    public async Task<PermissionConsentResult> RequestConsentAsync(
        string packageId,
        string toolName,
        ToolPermission requestedPermissions,
        SignerInfo? signerInfo = null)
    {
        // An empty request is granted at once, without reading the record or showing the dialog.
        if (requestedPermissions == ToolPermission.None)
        {
            return PermissionConsentResult.Granted(ToolPermission.None);
        }

        var stored = GetStoredConsent(packageId);
        var decided = stored is null ? ToolPermission.None : stored.GrantedPermissions | stored.DeniedPermissions;
        // A flag counts as decided if it is in either set, and the record answers only when no
        // requested flag is undecided. Example: granted 0b011, denied 0b100, request 0b110 leaves
        // nothing undecided, so the answer is granted 0b010, denied 0b100, with no dialog.
        if (stored is not null && (requestedPermissions & ~decided) == ToolPermission.None)
        {
            _logger.LogDebug("Answering consent for {PackageId} from the stored decision", packageId);
            return PermissionConsentResult.Partial(
                requestedPermissions & stored.GrantedPermissions, requestedPermissions & stored.DeniedPermissions, remember: true);
        }

        // A single undecided flag sends the whole request to the dialog, including flags that were
        // already decided.
        var result = await _showDialog(packageId, toolName, requestedPermissions, signerInfo);
        if (!result.WasCancelled && result.RememberDecision)
        {
            // The new answer overrides the record, and flags the dialog did not mention keep their
            // old state. Example: stored granted 0b001, denied 0b010; the dialog grants 0b010 and
            // denies 0b100, giving granted 0b011, denied 0b100.
            var granted = ((stored?.GrantedPermissions ?? ToolPermission.None) & ~result.DeniedPermissions) | result.GrantedPermissions;
            var denied = ((stored?.DeniedPermissions ?? ToolPermission.None) & ~result.GrantedPermissions) | result.DeniedPermissions;
            Store(new StoredConsent
            {
                PackageId = packageId,
                GrantedPermissions = granted,
                DeniedPermissions = denied,
                ConsentedAt = DateTime.UtcNow
            }, wasRevoked: false);
        }

        // A cancelled or unremembered answer is returned without touching the record.
        return result;
    }

    public Task<PermissionConsentResult> RequestConsentAsync(Guid toolId, string toolName, ToolPermission requestedPermissions, string? reason = null) =>
        RequestConsentAsync(toolId.ToString(), toolName, requestedPermissions, signerInfo: null);

    public Task<ToolPermission> GetGrantedPermissionsAsync(Guid toolId) =>
        Task.FromResult(GetStoredConsent(toolId.ToString())?.GrantedPermissions ?? ToolPermission.None);

    public Task RevokeAsync(Guid toolId, ToolPermission permission)
    {
        RevokePermissions(toolId.ToString(), permission);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when every flag in permissions is granted; passing None returns true whenever a
    /// record exists.
    /// </summary>
    public bool HasConsent(string packageId, ToolPermission permissions) =>
        GetStoredConsent(packageId) is { } stored && (stored.GrantedPermissions & permissions) == permissions;

    public StoredConsent? GetStoredConsent(string packageId)
    {
        lock (_lock)
        {
            // Ids are matched ignoring case, so ids that differ only in letter case share one
            // record.
            return _file.Load().FirstOrDefault(c => string.Equals(c.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void RevokeConsent(string packageId)
    {
        lock (_lock)
        {
            var consents = _file.Load();
            // When no record matches, nothing is saved and no event is raised.
            if (consents.RemoveAll(c => string.Equals(c.PackageId, packageId, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return;
            }

            _file.Save(consents);
        }

        ConsentChanged?.Invoke(this, new ConsentChangedEventArgs { PackageId = packageId, WasRevoked = true });
    }

    public void RevokePermissions(string packageId, ToolPermission permissions)
    {
        var stored = GetStoredConsent(packageId);
        if (stored is not null)
        {
            // Only the granted set shrinks, and the removed flags are not added to the denied set.
            // Unless they were already denied, a later request for them shows the dialog again.
            Store(stored with { GrantedPermissions = stored.GrantedPermissions & ~permissions }, wasRevoked: true);
        }
    }

    public IReadOnlyList<StoredConsent> GetAllConsents()
    {
        lock (_lock)
        {
            return _file.Load();
        }
    }

    public void ClearAllConsents()
    {
        List<StoredConsent> cleared;
        lock (_lock)
        {
            cleared = _file.Load();
            // Afterwards, one revocation event is raised for each removed record.
            _file.Save(new List<StoredConsent>());
        }

        foreach (var consent in cleared)
        {
            ConsentChanged?.Invoke(this, new ConsentChangedEventArgs { PackageId = consent.PackageId, WasRevoked = true });
        }
    }

    private void Store(StoredConsent consent, bool wasRevoked)
    {
        lock (_lock)
        {
            var consents = _file.Load();
            // Removes every record for this package before adding the new one, leaving exactly one
            // for the id.
            consents.RemoveAll(c => string.Equals(c.PackageId, consent.PackageId, StringComparison.OrdinalIgnoreCase));
            consents.Add(consent);
            _file.Save(consents);
        }

        _logger.LogInformation("Stored consent for {PackageId}: granted {Granted}, denied {Denied}",
            consent.PackageId, consent.GrantedPermissions, consent.DeniedPermissions);
        // Handlers receive the new granted set but not the denied set.
        ConsentChanged?.Invoke(this, new ConsentChangedEventArgs
        {
            PackageId = consent.PackageId,
            GrantedPermissions = consent.GrantedPermissions,
            WasRevoked = wasRevoked
        });
    }
}
