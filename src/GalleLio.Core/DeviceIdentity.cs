/*
 * Keeps a computer's 12-digit ID and RSA certificate in a JSON file, with the PFX bytes wrapped by
 * caller-supplied protect and unprotect functions. LoadOrCreate reuses an existing file or writes
 * a new one, and in both cases loads the result from disk. ExportProtected rewrites the file, and
 * Sign makes RSA-PSS signatures over strings such as those built by ProofMessage. Plain PFX byte
 * arrays are zeroed after use.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GalleLio.Core;

public sealed class DeviceIdentity : IDisposable
{
    public string Id { get; }
    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// Splits the ID into four groups of three, e.g. "123456789012" becomes "123 456 789 012". This
    /// relies on Id already having exactly 12 characters.
    /// </summary>
    public string DisplayId => string.Join(' ', Enumerable.Range(0, 4).Select(i => Id.Substring(i * 3, 3)));
    private DeviceIdentity(string id, X509Certificate2 certificate) { Id = NormalizeId(id); Certificate = certificate; }
    /// <summary>
    /// Spaces and hyphens are treated as separators, so "123-456 789 012" becomes "123456789012".
    /// Anything other than exactly twelve ASCII digits is rejected.
    /// </summary>
    public static string NormalizeId(string value)
    {
        var id = value.Replace(" ", "").Replace("-", "").Trim();
        if (id.Length != 12 || id.Any(c => c is < '0' or > '9')) throw new InvalidDataException("Informe o ID de 12 números do computador.");
        return id;
    }

    public static DeviceIdentity LoadOrCreate(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        DeviceIdentity Load()
        {
            var stored = JsonSerializer.Deserialize<IdentityFile>(File.ReadAllText(path)) ?? throw new InvalidDataException("Identidade inválida.");
            var pkcs = unprotect(Convert.FromBase64String(stored.ProtectedCertificate));
            try
            {
                // The PFX is loaded with no password. EphemeralKeySet keeps the private key in
                // memory only, and Exportable lets ExportProtected export the certificate again.
                var certificate = X509CertificateLoader.LoadPkcs12(pkcs, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
                if (!certificate.HasPrivateKey)
                {
                    certificate.Dispose();
                    throw new InvalidDataException("Identidade sem chave privada.");
                }
                return new DeviceIdentity(stored.Id, certificate);
            }
            finally { CryptographicOperations.ZeroMemory(pkcs); }
        }

        if (File.Exists(path)) return Load();
        // Two random numbers from 100000 to 999999 joined together always give exactly 12 digits
        // with a nonzero first digit, so NormalizeId accepts the result.
        var id = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() + RandomNumberGenerator.GetInt32(100000, 1000000);
        using var certificate = Security.NewCertificate(TimeSpan.FromDays(3650));
        var pkcs = certificate.Export(X509ContentType.Pfx);
        byte[] wrapped;
        // The unwrapped PFX is cleared even when protect throws.
        try { wrapped = protect(pkcs); } finally { CryptographicOperations.ZeroMemory(pkcs); }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new IdentityFile(id, Convert.ToBase64String(wrapped))));
            // The move does not overwrite, so a file created meanwhile by another caller is kept.
            // The IOException is ignored only in that case, and the Load below then returns that
            // existing identity instead of the one just generated.
            try { File.Move(temp, path); }
            catch (IOException) when (File.Exists(path)) { }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Reading the file back means the returned identity always matches what is stored on disk.
        return Load();
    }

    public void ExportProtected(string path, Func<byte[], byte[]> protect)
    {
        var pkcs = Certificate.Export(X509ContentType.Pfx);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The target is replaced with the finished temporary file in a single move; the temporary
        // file is deleted if any step fails.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new IdentityFile(Id, Convert.ToBase64String(protect(pkcs))))); File.Move(temp, path, true); }
        finally { CryptographicOperations.ZeroMemory(pkcs); if (File.Exists(temp)) File.Delete(temp); }
    }

    public string Sign(string message)
    {
        using var key = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("Identidade RSA ausente.");
        // Signs the UTF-8 bytes with SHA-256 and PSS padding and returns the signature as Base64.
        return Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    /// <summary>
    /// The fields are joined with '|' behind a fixed prefix, so the signer and the verifier must
    /// build the same string from the same four values.
    /// </summary>
    public static string ProofMessage(string deviceId, string sessionId, string token, string stamp) => $"MG device v1|{deviceId}|{sessionId}|{token}|{stamp}";
    public void Dispose() => Certificate.Dispose();
    private sealed record IdentityFile(string Id, string ProtectedCertificate);
}
