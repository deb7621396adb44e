/*
 * Receives one file at a time into a GUID-named .partial file, hashing it with SHA-256 as chunks
 * arrive. End checks the size and hash, then moves the file to its final name. SendFileAsync is
 * the matching sender: it emits begin, chunk and end packets with the same 64 KiB block limit and
 * a hex digest. Begin, Chunk and End must come in that order, and Dispose or Abort drops the
 * partial file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GalleLio.Core;

public sealed class FileStore : IDisposable
{
    private FileStream? output;
    private string? temporary, finalName;
    private long expected, received;
    private IncrementalHash? hash;
    private readonly bool preserveNames;

    public string DirectoryPath { get; }
    public long Expected => expected;
    public long Received => received;
    public string? CurrentName => finalName;
    public string? TemporaryPath => temporary;

    public FileStore(string directory, bool preserveNames = false)
    {
        this.preserveNames = preserveNames;
        DirectoryPath = Path.GetFullPath(directory);
        Directory.CreateDirectory(DirectoryPath);
        // Refuses a directory that is a reparse point, such as a symbolic link or junction.
        if ((File.GetAttributes(DirectoryPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta vinculada não permitida.");
    }

    public static string ValidateName(string name)
    {
        // Rejects path separators, drive colons, control and wildcard characters, trailing dots or
        // spaces, and names over 120 characters, so a name is always a single entry inside
        // DirectoryPath.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name is "." or ".." || name.Contains('/') || name.Contains('\\') || name.Contains(':') || name.Any(c => c < ' ' || "<>\"|?*".Contains(c)) || name.EndsWith('.') || name.EndsWith(' ')) throw new InvalidDataException("Nome de arquivo inválido.");
        var stem = name.Split('.')[0].ToUpperInvariant();
        // Only the part before the first dot is checked, so "con.txt" and "COM1.log" are rejected
        // while "COM0" and "console" pass.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9')) throw new InvalidDataException("Nome reservado do Windows.");
        return name;
    }

    public void Begin(string name, long size)
    {
        if (output != null) throw new InvalidDataException("Já existe uma transferência.");
        finalName = ValidateName(name);
        if (size < 0) throw new InvalidDataException("Tamanho de arquivo inválido.");
        var root = new DriveInfo(Path.GetPathRoot(DirectoryPath)!);
        if (root.IsReady && size > root.AvailableFreeSpace) throw new IOException("Espaço em disco insuficiente para receber o arquivo.");
        expected = size; received = 0; temporary = Path.Combine(DirectoryPath, Guid.NewGuid() + ".partial");
        // CreateNew fails rather than overwrite an existing file. A buffer size of 1 turns off
        // FileStream buffering, so each chunk goes straight to the file.
        output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete, 1);
        hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }

    public void Chunk(byte[]? data)
    {
        // A chunk may not exceed 64 KiB or the bytes still expected. For example, with 100000
        // expected and 65536 received, a 65536-byte chunk is rejected because only 34464 bytes
        // remain.
        if (output == null || data == null || data.Length > 65536 || data.Length > expected - received) throw new InvalidDataException("Bloco de arquivo inválido.");
        output.Write(data); hash!.AppendData(data); received += data.Length;
    }

    public string End(string? digest)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (output == null || received != expected || digest == null || digest.Length != 64) throw new InvalidDataException("Transferência incompleta.");
        var actual = hash!.GetHashAndReset();
        // The hashes are compared in constant time, and a digest that is not valid hex makes
        // FromHexString throw.
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(digest))) throw new InvalidDataException("Integridade do arquivo não confere.");
        output.Dispose(); output = null; hash.Dispose(); hash = null;
        // Names over 111 characters are cut, keeping an extension of up to 20 characters. The
        // 8-character prefix and hyphen added below then bring the total to at most 120, the limit
        // ValidateName applies when Existing later looks the file up.
        var name = finalName!; if (name.Length > 111) { var ext = Path.GetExtension(name); if (ext.Length > 20) ext = ""; name = name[..(111 - ext.Length)].TrimEnd('.', ' ') + ext; }
        var path = Path.Combine(DirectoryPath, preserveNames ? finalName! : Guid.NewGuid().ToString("N")[..8] + "-" + name);
        File.Move(temporary!, path); temporary = null; finalName = null;
        return Path.GetFileName(path);
    }

    /// <summary>
    /// Skips partial files and links and returns at most 200 names, in enumeration order.
    /// </summary>
    public string[] List() => Directory.EnumerateFiles(DirectoryPath).Where(p => !p.EndsWith(".partial") && (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0).Select(Path.GetFileName).OfType<string>().Take(200).ToArray();

    public string Existing(string name)
    {
        var path = Path.Combine(DirectoryPath, ValidateName(name));
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new FileNotFoundException("Arquivo indisponível.");
        return path;
    }

    public static async Task SendFileAsync(Wire wire, string path, CancellationToken ct, Action<Packet>? progress = null, string prefix = "file", string? id = null, string? sendAs = null)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); var total = file.Length; long sent = 0, last = 0;
    var name = ValidateName(sendAs ?? Path.GetFileName(path));
        await wire.SendAsync(new Packet(prefix + "_begin", null, null, name, total, null, 0, 0, 0, false, id), ct);
        progress?.Invoke(new Packet("progress", "Enviando", null, name, total, null, 0, 0, 0, false, id));
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[65536];
        // buffer[..count] copies the bytes that were read, so each packet gets its own array while
        // buffer is reused.
        while (await file.ReadAsync(buffer, ct) is int count && count > 0) { digest.AppendData(buffer, 0, count); await wire.SendAsync(new Packet(prefix + "_chunk", null, buffer[..count], null, 0, null, 0, 0, 0, false, id), ct); sent += count; var now = Environment.TickCount64; if (now - last >= 250) { last = now; progress?.Invoke(new Packet("progress", "Enviando", null, name, total, null, sent, 0, 0, false, id)); } }
        // A file that grew or shrank after its length was read is detected here, after all chunks
        // have been sent.
        if (sent != total) throw new IOException("O tamanho do arquivo mudou durante o envio.");
        await wire.SendAsync(new Packet(prefix + "_end", null, null, null, 0, Convert.ToHexString(digest.GetHashAndReset()), 0, 0, 0, false, id), ct);
        progress?.Invoke(new Packet("progress", "Enviado; aguardando verificação", null, name, total, null, sent, 0, 0, false, id));
    }

    public Packet Progress() => new("progress", "Recebendo", null, finalName, expected, null, received);
    public void Abort() => Dispose();
    /// <summary>
    /// Every field is set to null after release, so repeated calls do nothing more. A partial file
    /// that cannot be deleted is left in place.
    /// </summary>
    public void Dispose() { output?.Dispose(); output = null; hash?.Dispose(); hash = null; if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } } temporary = null; finalName = null; }
}
