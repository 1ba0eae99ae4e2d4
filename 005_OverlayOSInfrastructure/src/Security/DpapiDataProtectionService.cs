/*
 * Encrypts bytes with Windows DPAPI in the current user's scope, with no extra entropy. The string
 * methods encode text as UTF-8, protect it and Base64-encode the result, and UnprotectString
 * reverses those steps.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// Windows DPAPI protection for the current user (System.Security.Cryptography.ProtectedData).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiDataProtectionService : IDataProtectionService
{
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedData) => ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);

    public string ProtectString(string plaintext) => Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(plaintext)));

    /// <summary>
    /// Text that is not valid Base64 throws FormatException before DPAPI is reached.
    /// </summary>
    public string UnprotectString(string protectedText) => Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(protectedText)));
}
