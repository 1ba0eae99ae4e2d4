/*
 * Puts file and directory access behind one interface, covering existence queries, whole-file text
 * and byte transfer, copy and move, listing, size and write-time metadata, and raw streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayOS.Application.Abstractions
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);

        /// <summary>
        /// The async reads and writes take an optional cancellation token that defaults to none.
        /// </summary>
        Task<string> ReadAllTextAsync(string path, CancellationToken ct = default);
        Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default);

        Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct = default);
        Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct = default);

        void DeleteFile(string path);
        /// <summary>
        /// Recursive removal is the default unless the caller passes false.
        /// </summary>
        void DeleteDirectory(string path, bool recursive = true);
        /// <summary>
        /// The overwrite flag defaults to false.
        /// </summary>
        void CopyFile(string source, string destination, bool overwrite = false);
        void MoveFile(string source, string destination);

        /// <summary>
        /// By default the pattern "*" matches every name, and only the given directory is searched,
        /// not its subfolders.
        /// </summary>
        IEnumerable<string> GetFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
        IEnumerable<string> GetDirectories(string path);

        long GetFileSize(string path);
        DateTimeOffset GetLastWriteTime(string path);

        Stream OpenRead(string path);
        Stream OpenWrite(string path);
    }
}
