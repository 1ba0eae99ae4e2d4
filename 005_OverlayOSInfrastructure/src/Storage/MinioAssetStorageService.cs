/*
 * Stores asset files in buckets of an S3-compatible server through an injected IMinioClient.
 * Public URLs are built from the configured PublicEndpoint, not from the client's address. Uploads
 * create a missing bucket first, send the stream with its full length and return the object's
 * public URL. Existence checks and deletions go straight to the client.
 */
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Storage;

/// <summary>
/// Asset storage on MinIO (or any S3-compatible server) through the Minio client.
/// </summary>
public sealed class MinioAssetStorageService : IAssetStorageService
{
    private readonly IMinioClient _client;
    private readonly MinioStorageOptions _options;
    private readonly ILogger<MinioAssetStorageService> _logger;

    public MinioAssetStorageService(IMinioClient client, MinioStorageOptions options, ILogger<MinioAssetStorageService> logger)
    {
        _client = client;
        _options = options;
        _logger = logger;
    }

    public async Task<string> UploadAsync(string bucketName, string objectName, string filePath, string contentType, CancellationToken cancellationToken = default)
    {
        // The file stays open until the stream upload has finished, and its Length supplies the
        // object size.
        await using var stream = File.OpenRead(filePath);
        return await UploadAsync(bucketName, objectName, stream, contentType, cancellationToken);
    }

    public async Task<string> UploadAsync(string bucketName, string objectName, Stream stream, string contentType, CancellationToken cancellationToken = default)
    {
        // Every upload costs a BucketExists round trip, plus MakeBucket the first time a bucket is
        // used.
        await EnsureBucketExistsAsync(bucketName, cancellationToken);
        // Reading stream.Length requires a stream that reports its length. A non-seekable stream
        // throws NotSupportedException here.
        await _client.PutObjectAsync(new PutObjectArgs()
            .WithBucket(bucketName)
            .WithObject(objectName)
            .WithStreamData(stream)
            .WithObjectSize(stream.Length)
            .WithContentType(contentType), cancellationToken);
        _logger.LogInformation("Uploaded {Bucket}/{Object}", bucketName, objectName);
        return GetPublicUrl(bucketName, objectName);
    }

    public string GetPublicUrl(string bucketName, string objectName) =>
        $"{_options.PublicEndpoint.TrimEnd('/')}/{bucketName}/{string.Join('/', objectName.Split('/').Select(Uri.EscapeDataString))}";

    public async Task<bool> ExistsAsync(string bucketName, string objectName, CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.StatObjectAsync(new StatObjectArgs().WithBucket(bucketName).WithObject(objectName), cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is ObjectNotFoundException or BucketNotFoundException)
        {
            // A missing bucket counts as a missing object. Access, network and other errors
            // propagate.
            return false;
        }
    }

    public Task DeleteAsync(string bucketName, string objectName, CancellationToken cancellationToken = default) =>
        _client.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(bucketName).WithObject(objectName), cancellationToken);

    public async Task EnsureBucketExistsAsync(string bucketName, CancellationToken cancellationToken = default)
    {
        if (!await _client.BucketExistsAsync(new BucketExistsArgs().WithBucket(bucketName), cancellationToken))
        {
            await _client.MakeBucketAsync(new MakeBucketArgs().WithBucket(bucketName), cancellationToken);
            _logger.LogInformation("Created bucket {Bucket}", bucketName);
        }
    }
}
