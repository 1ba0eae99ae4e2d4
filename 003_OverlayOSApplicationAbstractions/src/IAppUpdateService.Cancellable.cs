using System;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for checking application updates.
/// </summary>
public partial interface IAppUpdateService
{
    /// <summary>
    /// Checks for application updates.
    /// </summary>
    Task<AppUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised when an update is available.
    /// </summary>
    event EventHandler<AppUpdateCheckResult>? UpdateAvailable;
}
