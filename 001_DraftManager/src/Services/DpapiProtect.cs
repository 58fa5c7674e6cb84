using System.Security.Cryptography;
using System.Text;

namespace DraftManager.Services;

/// <summary>
/// The settings file's secrets, protected for the current Windows user. An empty value stays
/// empty, so a file with no secrets reads the same on any machine.
/// </summary>
public static class DpapiProtect
{
    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain))
            return string.Empty;
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>Throws when the value wasn't protected by this user; AppSettings.Load then leaves that secret empty.</summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
            return string.Empty;
        byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }
}
