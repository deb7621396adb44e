/*
 * Keeps the technician's email and secret as one JSON file in the user's local application data
 * folder, passed through WindowsIdentityProtection on both write and read. Load returns null if
 * the file is absent. Plaintext and protected buffers are zeroed even on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalleLio.Windows;

internal sealed record SavedTechnicianLogin(string Email, string Secret)
{
    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalleLio", "technician-login.dat");
    public static SavedTechnicianLogin? Load() { if (!File.Exists(PathName)) return null; var plain = WindowsIdentityProtection.Unprotect(File.ReadAllBytes(PathName)); try { return JsonSerializer.Deserialize<SavedTechnicianLogin>(plain) ?? throw new IOException("Login salvo inválido."); } finally { CryptographicOperations.ZeroMemory(plain); } }
    public void Save()
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            var protectedBytes = WindowsIdentityProtection.Protect(plain);
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            var temp = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The write goes to a unique temp file that is then moved over the target, which
            // replaces the old login in one step. The finally deletes the temp file if the move
            // did not happen.
            try { File.WriteAllBytes(temp, protectedBytes); File.Move(temp, PathName, true); }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public static void Clear() { if (File.Exists(PathName)) File.Delete(PathName); }
}
