/*
 * Creates and checks one-time hex secrets and SHA-256 certificate fingerprints using constant-time
 * comparison. It builds a short-lived self-signed RSA server certificate for the TLS channel and
 * tells whether a peer address is loopback or private IPv4.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GalleLio.Core;

/// <summary>Segredos, fingerprints, certificado dedicado e endereços locais.</summary>
public static class Security
{
    /// <summary>Senha de uso único (40 hex).</summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20));

    public static bool CheckSecret(string? candidate, string expected)
    {
        // A secret is 40 hex chars, so any other length fails before decoding. A non-hex candidate
        // or expected value throws FormatException and yields false.
        if (candidate is null || candidate.Length != 40) return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(candidate), Convert.FromHexString(expected));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Fingerprint SHA-256 (hex) do certificado apresentado pelo host.</summary>
    public static string Fingerprint(X509Certificate cert) =>
        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    public static bool MatchFingerprint(X509Certificate? cert, string expected)
    {
        // A hex SHA-256 is 64 chars. The raw hash bytes are compared, so the letter case of
        // expected doesn't matter.
        if (cert is null || expected.Length != 64) return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(cert.GetRawCertData()), Convert.FromHexString(expected));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Certificado auto-assinado para o canal TLS.</summary>
    public static X509Certificate2 NewCertificate(TimeSpan? validity = null)
    {
        using var key = RSA.Create(3072);
        var request = new CertificateRequest(
            "CN=MG Connect LAN Alpha", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1") /* serverAuth */], true));
        // Starts five minutes in the past so small clock differences don't reject it; one day of
        // validity by default.
        using var cert = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.Add(validity ?? TimeSpan.FromDays(1)));
        // The PFX round-trip returns a certificate that holds its private key, independent of the
        // disposed key and certificate.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    public static bool IsLocalAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 ||
            (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168));
    }
}
