/*
 * Finds which certificate signed a package's DLLs and keeps a JSON list of signers the user chose
 * to trust. VerifySignatureAsync gathers the DLLs, either the given file or copies extracted from
 * the zip into a temporary folder that is removed afterwards. It reads each DLL's Authenticode
 * certificate and requires all signed ones to share a thumbprint. It then builds a chain for that
 * certificate and flags it as a verified publisher when its thumbprint is in the trusted list.
 * Each trusted-list method loads, changes and saves the file inside one lock.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// Reports the Authenticode signer of a package's DLLs and keeps the user's trusted signers in
/// %LocalAppData%/OverlayOS/trusted-signers.json.
/// </summary>
public sealed class PackageSignatureService : IPackageSignatureService
{
    private readonly ILogger<PackageSignatureService> _logger;
    /// <summary>
    /// Reread from disk on every call, so nothing is cached and changes written by another process
    /// show up on the next call.
    /// </summary>
    private readonly UserDataFile<List<TrustedSigner>> _trusted = new("trusted-signers.json");
    /// <summary>
    /// Serializes load-modify-save sequences on this instance only. A second instance writing the
    /// same file is not covered by it.
    /// </summary>
    private readonly object _lock = new();

    public PackageSignatureService(ILogger<PackageSignatureService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A package (zip) is checked through the DLLs it holds, a DLL directly. No signed DLL gives
    /// Unsigned; DLLs signed by different certificates, or a certificate that cannot be read,
    /// give Invalid.
    /// </summary>
    public async Task<PackageSignatureResult> VerifySignatureAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        // A fresh GUID folder per call keeps concurrent verifications apart. The folder is created
        // only once a DLL entry needs extracting.
        var folder = Path.Combine(Path.GetTempPath(), "OverlayOS", "Signatures", Guid.NewGuid().ToString("N"));
        try
        {
            var dlls = new List<string>();
            // Any path not ending in .dll (case-insensitive) is opened as a zip. A file that is
            // not a zip throws InvalidDataException and ends in the Invalid result below.
            if (packagePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                dlls.Add(packagePath);
            }
            else
            {
                using var archive = ZipFile.OpenRead(packagePath);
                foreach (var entry in archive.Entries.Where(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                {
                    // Entries are saved by index (0.dll, 1.dll, ...), so folder parts of an entry
                    // name never shape the target path and two entries with the same name do not
                    // collide.
                    var target = Path.Combine(folder, dlls.Count + ".dll");
                    Directory.CreateDirectory(folder);
                    // ExtractToFile takes no token, so cancellation only stops an extraction that
                    // has not started. The resulting OperationCanceledException escapes the catch
                    // filter, but the finally block still removes the folder.
                    await Task.Run(() => entry.ExtractToFile(target), cancellationToken);
                    dlls.Add(target);
                }
            }

            X509Certificate2? signer = null;
            foreach (var dll in dlls)
            {
                X509Certificate2 certificate;
                try
                {
#pragma warning disable SYSLIB0057 // the loader has no replacement for reading a file's Authenticode signer
                    certificate = X509CertificateLoader.LoadCertificate(X509Certificate.CreateFromSignedFile(dll).GetRawCertData());
#pragma warning restore SYSLIB0057
                }
                catch (CryptographicException)
                {
                    continue; // this DLL carries no signature
                }

                // Unsigned DLLs are skipped, so the signed ones decide. For example, DLLs signed
                // A, unsigned, A give signer A, while A then B returns Invalid at the second DLL.
                if (signer is not null && signer.Thumbprint != certificate.Thumbprint)
                {
                    return PackageSignatureResult.Invalid("The package's DLLs are signed by different publishers.");
                }

                signer = certificate;
            }

            // Reached for a zip with no DLL entries, or when every DLL threw while its certificate
            // was read.
            if (signer is null)
            {
                return PackageSignatureResult.Unsigned();
            }

            using var chain = new X509Chain();
            // The chain result is passed on as a flag rather than turning the result Invalid.
            // Membership in the user's list is decided separately, by thumbprint.
            var chainTrusted = chain.Build(signer);
            // Organization comes from the issuer's simple name (second argument true), not from
            // the subject.
            var info = new SignerInfo
            {
                CommonName = signer.GetNameInfo(X509NameType.SimpleName, false),
                Organization = signer.GetNameInfo(X509NameType.SimpleName, true),
                Thumbprint = signer.Thumbprint,
                ExpiresAt = signer.NotAfter,
                IsVerifiedPublisher = IsTrustedSigner(signer.Thumbprint)
            };
            return PackageSignatureResult.ValidSigned(info, signer.NotBefore, chainTrusted);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or PlatformNotSupportedException)
        {
            // Only I/O, zip-format, certificate and platform errors become Invalid with the
            // exception message. Other exceptions, cancellation included, reach the caller.
            _logger.LogWarning(ex, "Could not verify the signature of {Path}", packagePath);
            return PackageSignatureResult.Invalid(ex.Message);
        }
        finally
        {
            // Runs on every exit, early returns included. The Exists check covers a .dll path or a
            // zip with no DLL entries, where the folder was never made.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }

    public bool IsTrustedSigner(string thumbprint)
    {
        lock (_lock)
        {
            // The comparison is case-insensitive, so a lower-case thumbprint matches the
            // upper-case hex that X509Certificate2.Thumbprint gives.
            return _trusted.Load().Any(s => string.Equals(s.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void AddTrustedSigner(string thumbprint, string commonName)
    {
        lock (_lock)
        {
            var signers = _trusted.Load();
            // Removing any matching entry first keeps one entry per thumbprint. Adding an existing
            // signer again refreshes its name and TrustedAt.
            signers.RemoveAll(s => string.Equals(s.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            signers.Add(new TrustedSigner { Thumbprint = thumbprint, CommonName = commonName, TrustedAt = DateTime.UtcNow });
            _trusted.Save(signers);
        }
    }

    public void RemoveTrustedSigner(string thumbprint)
    {
        lock (_lock)
        {
            var signers = _trusted.Load();
            // The file is saved only when something was removed, so an unknown thumbprint leaves
            // the file untouched, or still uncreated.
            if (signers.RemoveAll(s => string.Equals(s.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                _trusted.Save(signers);
            }
        }
    }

    public IReadOnlyList<TrustedSigner> GetTrustedSigners()
    {
        lock (_lock)
        {
            // Each Load deserializes a new list, so the returned list is not shared with later
            // calls.
            return _trusted.Load();
        }
    }
}
