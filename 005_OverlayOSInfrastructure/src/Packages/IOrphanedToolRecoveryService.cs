using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;

namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Recovers orphaned tool directories that exist on disk but are not registered in the database.
/// Orphaned tools can occur if installation succeeded but database write failed, or if the database was reset.
/// </summary>
public interface IOrphanedToolRecoveryService
{
    /// <summary>
    /// Returns how many tool directories were recovered.
    /// </summary>
    Task<int> RecoverOrphanedToolsAsync(CancellationToken cancellationToken = default);
}
