using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Application.Abstractions;

/// <summary>
/// Interface for verifying package signatures and managing trusted signers.
/// </summary>
public interface IPackageSignatureService
{
    /// <summary>
    /// Verifies the signature of a package.
    /// </summary>
    Task<PackageSignatureResult> VerifySignatureAsync(string packagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a thumbprint is in the trusted signers list.
    /// </summary>
    bool IsTrustedSigner(string thumbprint);

    /// <summary>
    /// Adds a new trusted signer.
    /// </summary>
    void AddTrustedSigner(string thumbprint, string commonName);

    /// <summary>
    /// Removes a trusted signer.
    /// </summary>
    void RemoveTrustedSigner(string thumbprint);

    /// <summary>
    /// Gets all trusted signers.
    /// </summary>
    IReadOnlyList<TrustedSigner> GetTrustedSigners();
}
