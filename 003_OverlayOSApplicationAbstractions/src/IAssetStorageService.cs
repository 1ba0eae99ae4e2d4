using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for storing and retrieving assets from cloud storage.
/// </summary>
public interface IAssetStorageService
{
    /// <summary>
    /// Uploads a file to cloud storage.
    /// </summary>
    Task<string> UploadAsync(string bucketName, string objectName, string filePath, string contentType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a stream to cloud storage.
    /// </summary>
    Task<string> UploadAsync(string bucketName, string objectName, Stream stream, string contentType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the public URL for an object.
    /// </summary>
    string GetPublicUrl(string bucketName, string objectName);

    /// <summary>
    /// Checks if an object exists.
    /// </summary>
    Task<bool> ExistsAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an object from cloud storage.
    /// </summary>
    Task DeleteAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures the bucket exists with proper configuration.
    /// </summary>
    Task EnsureBucketExistsAsync(string bucketName, CancellationToken cancellationToken = default);
}
