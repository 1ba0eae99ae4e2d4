namespace OverlayOS.Application.Abstractions;

/// <summary>Validates cryptographic signatures on tool packages.</summary>
public interface IPackageSecurityService
{
    /// <summary>Verifies the digital signature of a tool package (DLL with embedded signature).</summary>
    Task<PackageSignatureResult> ValidateSignatureAsync(string packagePath);

    /// <summary>Checks if a publisher is in the user's trusted list.</summary>
    Task<bool> IsTrustedPublisherAsync(string signerThumbprint);

    /// <summary>Adds a signer to the user's trusted publishers list.</summary>
    Task TrustSignerAsync(string signerThumbprint, string displayName);
}

public record PackageSignatureResult
{
    /// <summary>
    /// IsValid and IsSigned are separate: Unsigned gives false/false, while Invalid gives IsSigned
    /// true and IsValid false, so a bad signature can be told apart from none.
    /// </summary>
    public bool IsValid { get; init; }
    public bool IsSigned { get; init; }
    public SignerInfo? Signer { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTime? SignedAt { get; init; }
    /// <summary>
    /// This is true by default for ValidSigned, so a caller must pass false explicitly when the
    /// certificate chain is not trusted.
    /// </summary>
    public bool IsTrustedCertificate { get; init; }

    /// <summary>
    /// SignedAt and Signer are only set by this factory; they stay null on both failure results.
    /// </summary>
    public static PackageSignatureResult ValidSigned(SignerInfo signer, DateTime signedAt, bool isTrusted = true)
        => new() { IsValid = true, IsSigned = true, Signer = signer, SignedAt = signedAt, IsTrustedCertificate = isTrusted };

    public static PackageSignatureResult Unsigned()
        => new() { IsValid = false, IsSigned = false };

    public static PackageSignatureResult Invalid(string errorMessage)
        => new() { IsValid = false, IsSigned = true, ErrorMessage = errorMessage };
}

public record SignerInfo
{
    public required string CommonName { get; init; }
    public string? Organization { get; init; }
    /// <summary>
    /// The thumbprint is the key that IsTrustedPublisherAsync and TrustSignerAsync match on.
    /// </summary>
    public required string Thumbprint { get; init; }
    public DateTime ExpiresAt { get; init; }
    public bool IsVerifiedPublisher { get; init; }
}

public record TrustedSigner
{
    public required string Thumbprint { get; init; }
    public required string CommonName { get; init; }
    public DateTime TrustedAt { get; init; }
}
