using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZALDEREN.Translator;

/// <summary>
/// Keeps one session token per service address, encrypted with DPAPI so only the current Windows
/// user can read it.
/// </summary>
public static class CredentialStore
{
    static string PathFor(Uri service) =>
        Path.Combine(SettingsStore.Folder, "session-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(service.AbsoluteUri)))[..16] + ".bin");

    public static string? Load(Uri service)
    {
        try
        {
            var path = PathFor(service);
            return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : null;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(Uri service, string token)
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        File.WriteAllBytes(PathFor(service), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public static void Delete(Uri service)
    {
        // File.Delete throws when the folder itself is missing, as it is before anything is saved.
        var path = PathFor(service);
        if (File.Exists(path)) File.Delete(path);
    }
}
