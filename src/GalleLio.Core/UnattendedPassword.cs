/*
 * Keeps a permanent access password as a salted PBKDF2-SHA256 hash and checks it by
 * challenge-response. Create yields the salt and verifier to store. The client derives the same
 * hash with Proof and HMACs a nonce and a fingerprint with it. Verify recomputes that HMAC from
 * the stored verifier. PasswordAttemptGate limits accepted attempts per minute.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalleLio.Core;

/// <summary>
/// Salt and Verifier are Base64 of 32 bytes each. Verify refuses any Iterations other than the
/// current constant.
/// </summary>
public sealed record PasswordCredential(
    string Salt,
    string Verifier,
    int Iterations = UnattendedPassword.Iterations);

/// <summary>Senha de acesso permanente, armazenada e verificada com PBKDF2-SHA256.</summary>
public static class UnattendedPassword
{
    public const int Iterations = 210000;
    static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "password1", "password123", "senha123", "senha1234", "senha12345",
        "minhasenha", "mudar123", "trocar123", "qwerty123", "qwertyuiop", "abc12345",
        "abcd1234", "abcdefgh", "admin123", "administrador", "iloveyou", "teamo123",
        "brasil123", "flamengo", "corinthians", "palmeiras", "123mudar", "1q2w3e4r",
        "1qaz2wsx", "q1w2e3r4", "zaq12wsx", "princesa", "sunshine", "football",
        "baseball", "superman", "welcome1", "letmein1", "11223344", "12341234",
        "87654321"
    };

    public static bool IsCommon(string password)
    {
        var normalized = password.Trim();
        // Rejects list entries and strings with at most two distinct characters, so aaaabbbb is
        // common.
        if (Common.Contains(normalized) || normalized.Distinct().Count() <= 2) return true;
        bool ascending = true, descending = true;
        for (int i = 1; i < normalized.Length; i++)
        {
            // Every step must move by exactly one code point: abcdefgh is ascending and 87654321
            // is descending.
            ascending &= normalized[i] == normalized[i - 1] + 1;
            descending &= normalized[i] == normalized[i - 1] - 1;
        }
        // Also catches substrings of the digit row, such as 34567890, where 9 to 0 breaks the
        // ascending run.
        return ascending || descending ||
            "1234567890".Contains(normalized) || "0987654321".Contains(normalized);
    }

    public static PasswordCredential Create(string password)
    {
        // Length is checked on the untrimmed input, while IsCommon trims first.
        if (password.Length is < 8 or > 256) throw new InvalidDataException("Use uma senha entre 8 e 256 caracteres.");
        if (IsCommon(password)) throw new InvalidDataException("Senha fácil demais de adivinhar. Escolha outra.");
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        try { return new PasswordCredential(Convert.ToBase64String(salt), Convert.ToBase64String(hash)); }
        finally { CryptographicOperations.ZeroMemory(hash); }
    }

    /// <summary>Prova de conhecimento da senha para um desafio único e um aparelho específico.</summary>
    public static string Proof(string password, string salt, int iterations, string nonce, string fingerprint)
    {
        var saltBytes = Convert.FromBase64String(salt);
        // Accepts only the host's current parameters: a 32-byte salt, exactly Iterations rounds
        // and a 64-char hex nonce.
        if (saltBytes.Length != 32 || iterations != Iterations || nonce.Length != 64 ||
            !nonce.All(Uri.IsHexDigit)) throw new InvalidDataException("Desafio de senha inválido.");
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password, saltBytes, iterations, HashAlgorithmName.SHA256, 32);
        try { return Sign(hash, nonce, fingerprint); }
        finally { CryptographicOperations.ZeroMemory(hash); }
    }

    static string Sign(byte[] key, string nonce, string fingerprint)
    {
        // The prefix and separators bind the HMAC to this use, one nonce and one device
        // fingerprint. A proof made for another challenge or device doesn't verify.
        var data = Encoding.UTF8.GetBytes("MG Connect unattended v1|" + nonce + "|" + fingerprint);
        return Convert.ToBase64String(HMACSHA256.HashData(key, data));
    }

    public static bool Verify(
        PasswordCredential credential, string nonce, string fingerprint, string proof)
    {
        if (credential.Iterations != Iterations) return false;
        var stored = Convert.FromBase64String(credential.Verifier);
        try
        {
            if (stored.Length != 32) return false;
            // The verifier is the PBKDF2 hash itself, so keying the HMAC with it reproduces what
            // Proof computes from the password.
            var expected = Convert.FromBase64String(Sign(stored, nonce, fingerprint));
            byte[] received;
            // A null proof becomes an empty array and fails the length check.
            try { received = Convert.FromBase64String(proof ?? ""); }
            catch (FormatException) { return false; }
            return received.Length == expected.Length &&
                CryptographicOperations.FixedTimeEquals(received, expected);
        }
        finally { CryptographicOperations.ZeroMemory(stored); }
    }
}

/// <summary>Freia tentativas no host para impedir força bruta da senha de acesso.</summary>
public sealed class PasswordAttemptGate
{
    readonly object gate = new();
    readonly Queue<DateTimeOffset> attempts = new();
    public bool Allow(DateTimeOffset now)
    {
        lock (gate)
        {
            // Sliding one-minute window: with attempts at 0, 10, 20, 30 and 40 s, a call at 50 s
            // is refused. At 60 s the first entry expires and the call is allowed.
            while (attempts.TryPeek(out var old) && now - old >= TimeSpan.FromMinutes(1))
                attempts.Dequeue();
            // Refused calls are not recorded, so rejections don't extend the wait.
            if (attempts.Count >= 5) return false;
            attempts.Enqueue(now);
            return true;
        }
    }
}
