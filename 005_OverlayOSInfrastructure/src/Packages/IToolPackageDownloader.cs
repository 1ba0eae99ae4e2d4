/*
 * Declares one download operation for a catalog entry, with optional progress reporting and
 * cancellation, yielding a DownloadResult.
 */
using System.Threading;
using System.Threading.Tasks;
using OverlayOS.Application.Abstractions;
using OverlayOS.Domain.Entities;

namespace OverlayOS.Infrastructure.Packages;

public interface IToolPackageDownloader
{
    Task<DownloadResult> DownloadAsync(
        ToolCatalogEntry catalogEntry,
        InstallProgressCallback? progress = null,
        CancellationToken cancellationToken = default);
}
