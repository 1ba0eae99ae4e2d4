/*
 * Keeps one username and password pair per target string, with save, lookup, existence check and
 * deletion.
 */
namespace OverlayOS.Application.Abstractions
{
    public interface ICredentialManager
    {
        void SaveCredential(string target, string username, string password);
        bool TryGetCredential(string target, out string? username, out string? password);
        void DeleteCredential(string target);
        bool HasCredential(string target);
    }
}
