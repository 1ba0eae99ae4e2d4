/*
 * Wraps the Meziantou Win32 CredentialManager. Each method makes exactly one library call keyed
 * only by the target string, and nothing is cached between calls.
 */
using System.Runtime.Versioning;
using Meziantou.Framework.Win32;
using OverlayOS.Application.Abstractions;

namespace OverlayOS.Infrastructure.Security;

/// <summary>
/// Credentials kept in the Windows Credential Manager (generic credentials, this user).
/// </summary>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class CredentialManagerService : ICredentialManager
{
    /// <summary>
    /// LocalMachine persistence keeps the credential across logon sessions on this computer.
    /// Writing an existing target replaces it.
    /// </summary>
    public void SaveCredential(string target, string username, string password) =>
        CredentialManager.WriteCredential(target, username, password, CredentialPersistence.LocalMachine);

    public bool TryGetCredential(string target, out string? username, out string? password)
    {
        var credential = CredentialManager.ReadCredential(target);
        username = credential?.UserName;
        password = credential?.Password;
        // A null read leaves both out values null and returns false.
        return credential is not null;
    }

    /// <summary>
    /// The bool from TryDeleteCredential is dropped, so a target with nothing stored is not
    /// reported.
    /// </summary>
    public void DeleteCredential(string target) => CredentialManager.TryDeleteCredential(target);

    public bool HasCredential(string target) => CredentialManager.ReadCredential(target) is not null;
}
