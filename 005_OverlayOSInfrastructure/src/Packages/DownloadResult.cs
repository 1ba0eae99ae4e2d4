/*
 * Immutable outcome of a package download, built through its two factories: a success carries only
 * DownloadPath, a failure only ErrorMessage.
 */
namespace OverlayOS.Infrastructure.Packages;

/// <summary>
/// Result of a package download operation.
/// </summary>
public sealed record DownloadResult
{
    public bool IsSuccess { get; init; }
    public string? DownloadPath { get; init; }
    public string? ErrorMessage { get; init; }

    public static DownloadResult Success(string downloadPath) => new()
    {
        IsSuccess = true,
        DownloadPath = downloadPath
    };

    public static DownloadResult Failure(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage
    };
}
