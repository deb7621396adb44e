/*
 * Keeps one encrypted password and fingerprint per device in a JSON map from normalized device ID
 * to Base64 text. Encryption and decryption come entirely from the caller's protect and unprotect
 * functions. Plaintext byte buffers are zeroed in finally blocks, so they are cleared even when a
 * step throws. Writes go through a temporary file that replaces the target in one step, with no
 * backup kept.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GalleLio.Core;

public sealed record SavedConnectionPassword(string Password, string Fingerprint);

public sealed class SavedConnectionPasswords(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
{
    private Dictionary<string, string> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(StringComparer.Ordinal)
        : new(StringComparer.Ordinal);
    private void Write(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(items)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns null when the device has no entry. The decrypted bytes are zeroed after
    /// deserializing, including when deserializing fails.
    /// </summary>
    public SavedConnectionPassword? Get(string deviceId)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        if (!Load().TryGetValue(deviceId, out var encrypted)) return null;
        var plain = unprotect(Convert.FromBase64String(encrypted));
        try { return JsonSerializer.Deserialize<SavedConnectionPassword>(plain) ?? throw new InvalidDataException("Senha salva inválida."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Accepts passwords of 8 to 256 characters and a 64-hex-character fingerprint. Any existing
    /// entry for the device is overwritten.
    /// </summary>
    public void Save(string deviceId, string password, string fingerprint)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        if (password.Length < 8 || password.Length > 256 || fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))
            throw new InvalidDataException("Senha ou identidade inválida.");
        var data = JsonSerializer.SerializeToUtf8Bytes(new SavedConnectionPassword(password, fingerprint));
        try
        {
            var items = Load();
            items[deviceId] = Convert.ToBase64String(protect(data));
            Write(items);
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    /// <summary>
    /// Rewrites the file only if an entry was actually removed.
    /// </summary>
    public void Remove(string deviceId)
    {
        deviceId = DeviceIdentity.NormalizeId(deviceId);
        var items = Load();
        if (items.Remove(deviceId)) Write(items);
    }
}
