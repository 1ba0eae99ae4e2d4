/*
 * Defines a narrow store for tool definitions, with lookup by Guid or by string key, a full
 * listing, and adding; it offers no update or removal.
 */
using OverlayOS.Domain.Entities;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Repository for tool definitions.
/// </summary>
public interface IToolRepository
{
    Task<Tool?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Tool?> GetByKeyAsync(string key, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Tool>> GetAllAsync(CancellationToken cancellationToken = default);
    Task AddAsync(Tool tool, CancellationToken cancellationToken = default);
}
