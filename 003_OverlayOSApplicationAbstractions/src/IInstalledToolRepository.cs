/*
 * Stores installed tool entities and offers single lookups, filtered lists, existence checks and
 * counts over them. Every member is async with an optional cancellation token.
 */
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions
{
    public interface IInstalledToolRepository
    {
        /// <summary>
        /// The nullable result means callers must handle a tool that is not found, here and in the
        /// two lookups below.
        /// </summary>
        Task<InstalledTool?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
        Task<InstalledTool?> GetByPackageIdAsync(Guid packageId, CancellationToken cancellationToken = default);
        Task<InstalledTool?> GetByToolKeyAsync(string toolKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// Every list result is returned as a read-only list.
        /// </summary>
        Task<IReadOnlyList<InstalledTool>> GetAllAsync(CancellationToken cancellationToken = default);
        Task<IReadOnlyList<InstalledTool>> GetBySourceAsync(ToolSource source, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<InstalledTool>> GetEnabledAsync(CancellationToken cancellationToken = default);
        Task<IReadOnlyList<InstalledTool>> GetFavoritesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The count argument is passed in by the caller as the requested size of the list.
        /// </summary>
        Task<IReadOnlyList<InstalledTool>> GetRecentlyUsedAsync(int count, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<InstalledTool>> GetWithUpdatesAsync(CancellationToken cancellationToken = default);
        Task AddAsync(InstalledTool tool, CancellationToken cancellationToken = default);
        Task UpdateAsync(InstalledTool tool, CancellationToken cancellationToken = default);
        /// <summary>
        /// Removal takes only the id, so the caller does not need a loaded entity to remove it.
        /// </summary>
        Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
        /// <summary>
        /// This check goes by tool key, not by the Guid id that RemoveAsync and GetByIdAsync use.
        /// </summary>
        Task<bool> IsInstalledAsync(string toolKey, CancellationToken cancellationToken = default);
        Task<int> CountAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same ToolSource filter as GetBySourceAsync, but returns a number instead of
        /// the tools.
        /// </summary>
        Task<int> CountBySourceAsync(ToolSource source, CancellationToken cancellationToken = default);
    }
}
