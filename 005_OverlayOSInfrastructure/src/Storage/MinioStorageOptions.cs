namespace OverlayOS.Infrastructure.Storage;

/// <summary>
/// Where the MinIO (S3-compatible) asset storage is and which buckets it uses.
/// </summary>
public sealed class MinioStorageOptions
{
    public string Endpoint { get; set; } = string.Empty;
    public string PublicEndpoint { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    public bool UseSSL { get; set; }
    public string PreviewsBucket { get; set; } = string.Empty;
    public string PackagesBucket { get; set; } = string.Empty;
}
