namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// Protect and Unprotect are inverse operations; a string protected by ProtectString must be read
/// back with UnprotectString.
/// </summary>
public interface IDataProtectionService
{
    /// <summary>
    /// Encrypts data for secure storage.
    /// </summary>
    /// <param name="plaintext">The plaintext to encrypt.</param>
    /// <returns>Encrypted bytes.</returns>
    byte[] Protect(byte[] plaintext);

    /// <summary>
    /// Decrypts data from secure storage.
    /// </summary>
    /// <param name="protectedData">The encrypted data.</param>
    /// <returns>Decrypted plaintext.</returns>
    byte[] Unprotect(byte[] protectedData);

    /// <summary>
    /// Encrypts a string for secure storage.
    /// </summary>
    string ProtectString(string plaintext);

    /// <summary>
    /// Decrypts a string from secure storage.
    /// </summary>
    string UnprotectString(string protectedText);
}
