/*
 * Loads layouts one at a time by id or all together, and adds new ones, each async with optional
 * cancellation.
 */
using OverlayOS.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions
{
    public interface ILayoutRepository
    {
        /// <summary>
        /// The nullable result means the caller must handle an unknown id.
        /// </summary>
        Task<Layout?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<Layout>> GetAllAsync(CancellationToken cancellationToken = default);
        Task AddAsync(Layout layout, CancellationToken cancellationToken = default);
    }
}
