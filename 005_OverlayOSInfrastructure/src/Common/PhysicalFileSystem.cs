/*
 * Passes each IFileSystem call straight to the matching System.IO File, Directory or FileInfo
 * method and adds no checks of its own. Callers therefore get that method's results and exceptions
 * unchanged. The constructor is private, so the shared Instance is the only one, and the class
 * holds no state.
 */
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Common;

/// <summary>
/// IFileSystem over System.IO. Singleton, like SystemDateTimeProvider.
/// </summary>
public sealed class PhysicalFileSystem : IFileSystem
{
    public static readonly PhysicalFileSystem Instance = new();

    private PhysicalFileSystem()
    {
    }

    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public Task<string> ReadAllTextAsync(string path, CancellationToken ct = default) => File.ReadAllTextAsync(path, ct);
    public Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default) => File.WriteAllTextAsync(path, contents, ct);
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct = default) => File.ReadAllBytesAsync(path, ct);
    public Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct = default) => File.WriteAllBytesAsync(path, bytes, ct);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive = true) => Directory.Delete(path, recursive);
    public void CopyFile(string source, string destination, bool overwrite = false) => File.Copy(source, destination, overwrite);
    public void MoveFile(string source, string destination) => File.Move(source, destination);

    /// <summary>
    /// Directory.GetFiles builds the whole array before returning, so a large recursive search
    /// costs its full time even if the caller reads only a few entries.
    /// </summary>
    public IEnumerable<string> GetFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
        Directory.GetFiles(path, searchPattern, searchOption);

    public IEnumerable<string> GetDirectories(string path) => Directory.GetDirectories(path);
    /// <summary>
    /// FileInfo.Length throws FileNotFoundException when the path does not exist.
    /// </summary>
    public long GetFileSize(string path) => new FileInfo(path).Length;
    /// <summary>
    /// The UTC DateTime converts implicitly to a DateTimeOffset with a zero offset.
    /// </summary>
    public DateTimeOffset GetLastWriteTime(string path) => File.GetLastWriteTimeUtc(path);
    public Stream OpenRead(string path) => File.OpenRead(path);
    /// <summary>
    /// FileMode.Create truncates an existing file, so no old bytes remain past the end of the new
    /// content.
    /// </summary>
    public Stream OpenWrite(string path) => File.Open(path, FileMode.Create, FileAccess.Write);
}
