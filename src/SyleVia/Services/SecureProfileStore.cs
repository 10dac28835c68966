/*
 * Stores each profile's YAML in the profiles directory, encrypted with DPAPI for the current
 * Windows user plus a fixed entropy, so only that user account can decrypt it. A write goes to a
 * .tmp file first, is then moved over the final path, and finally removes any older plaintext
 * .yaml copy. A read prefers the encrypted file; otherwise it migrates a plaintext copy by
 * encrypting it on the spot.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyleVia.Services;

public static class SecureProfileStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyleVia/Profile/v1");
    public static string GetPath(Guid id) => Path.Combine(SettingsStore.ProfilesDirectory, $"{id}.profile");
    public static async Task WriteAsync(Guid id, string yaml)
    {
        SettingsStore.EnsureDirectories();
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(yaml), Entropy, DataProtectionScope.CurrentUser);
        var final = GetPath(id); var temporary = final + ".tmp";
        await File.WriteAllBytesAsync(temporary, protectedBytes);
        File.Move(temporary, final, true); DeleteLegacy(id);
    }
    public static async Task<string?> ReadAsync(Guid id)
    {
        var protectedPath = GetPath(id);
        if (File.Exists(protectedPath))
        {
            var bytes = ProtectedData.Unprotect(await File.ReadAllBytesAsync(protectedPath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        var legacy = LegacyPath(id);
        if (!File.Exists(legacy)) return null;
        var yaml = await File.ReadAllTextAsync(legacy);
        // Migration happens on the first read: WriteAsync deletes the .yaml, so later reads take
        // the encrypted path.
        await WriteAsync(id, yaml); return yaml;
    }
    public static void Delete(Guid id) { if (File.Exists(GetPath(id))) File.Delete(GetPath(id)); DeleteLegacy(id); }
    private static string LegacyPath(Guid id) => Path.Combine(SettingsStore.ProfilesDirectory, $"{id}.yaml");
    private static void DeleteLegacy(Guid id) { var path = LegacyPath(id); if (File.Exists(path)) File.Delete(path); }
}
