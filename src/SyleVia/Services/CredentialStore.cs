using System.Security.Cryptography;
using System.Text;

namespace SyleVia.Services;

/// <summary>登录令牌按 Windows 当前用户加密保存在数据目录中。</summary>
public static class CredentialStore
{
    /// <summary>
    /// Must stay byte-identical. Any change makes existing session.dat unreadable, and ReadToken
    /// then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyleVia/Token/v1");
    private static string TokenPath => Path.Combine(SettingsStore.DataDirectory, "session.dat");

    public static string? ReadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            // CurrentUser scope means another Windows account cannot decrypt this file. That
            // failure lands in the catch.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            // A missing or unreadable token is treated as logged out rather than as a fatal error.
            CrashReporter.Log("读取登录凭证失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// There is no catch here, so encryption or IO failures reach the caller.
    /// </summary>
    public static void SaveToken(string token)
    {
        SettingsStore.EnsureDirectories();
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // Overwrites any previous token in place.
        File.WriteAllBytes(TokenPath, protectedBytes);
    }

    public static void DeleteToken()
    {
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
    }
}
