using System.Collections.Immutable;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Represents a stored consent record for a tool package.
/// </summary>
public record StoredConsent
{
    /// <summary>
    /// Required, so a consent record can never be built without the package it belongs to.
    /// </summary>
    public required string PackageId { get; init; }
    /// <summary>
    /// Granted and denied sets are stored separately, so a permission in neither has not been
    /// decided yet.
    /// </summary>
    public ToolPermission GrantedPermissions { get; init; }
    public ToolPermission DeniedPermissions { get; init; }
    public DateTime ConsentedAt { get; init; }
    public string? ConsentedVersion { get; init; }
}

/// <summary>
/// Event args for consent changes.
/// </summary>
public class ConsentChangedEventArgs : EventArgs
{
    /// <summary>
    /// Required, so listeners always know which package's consent changed.
    /// </summary>
    public required string PackageId { get; init; }
    public ToolPermission GrantedPermissions { get; init; }
    public bool WasRevoked { get; init; }
}
