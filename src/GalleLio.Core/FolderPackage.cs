/*
 * Packs a folder into a zip archive for transfer and unpacks received archives into uniquely named
 * folders. Pack writes the archive into a fresh random subfolder of the work directory, so the
 * archive keeps the folder's own name, and deletes that subfolder if packing fails. Expand checks
 * the entry count and declared size first, extracts into a partial folder beside the destination,
 * then moves it into place under a free name.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalleLio.Core;

public static class FolderPackage
{
    public const string Suffix = ".mgpasta.zip";
    /// <summary>
    /// Both sides apply this cap: Pack counts files and folders alike, and Expand counts archive
    /// entries.
    /// </summary>
    public const int MaxEntries = 50_000;
    public static bool IsPackage(string path) =>
        Path.GetFileName(path).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) && File.Exists(path);
    /// <summary>
    /// Total bytes of all files below the folder. Linked entries are skipped, so linked folders are
    /// not followed, and unreadable entries are ignored instead of failing the walk.
    /// </summary>
    public static long Measure(string directory) => new DirectoryInfo(directory).EnumerateFiles("*", new EnumerationOptions()
    { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true }).Sum(f => f.Length);

    public static string Pack(string directory, string workDirectory, CancellationToken ct = default)
    {
        var root = new DirectoryInfo(Path.GetFullPath(directory));
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Pasta indisponível ou vinculada.");
        var name = FileStore.ValidateName(root.Name);
        // Suffix is 12 characters, so a 108 character name passes and a 109 character name is
        // refused.
        if (name.Length + Suffix.Length > 120) throw new IOException("Nome de pasta muito longo para transferir.");
        Directory.CreateDirectory(workDirectory);
        var scratch = Path.Combine(workDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        var package = Path.Combine(scratch, name + Suffix);
        int entries = 0;
        try
        {
            // Disposed when the try block is left, so the archive is closed before the scratch
            // folder is deleted or its path is returned.
            using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
            void Add(DirectoryInfo folder, string prefix)
            {
                bool empty = true;
                foreach (var item in folder.EnumerateFileSystemInfos())
                {
                    ct.ThrowIfCancellationRequested();
                    if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    // Folders count too: two files plus one empty subfolder make three items.
                    if (++entries > MaxEntries) throw new IOException($"Pasta com mais de {MaxEntries} itens. Compacte em partes.");
                    empty = false;
                    var rel = prefix + item.Name;
                    if (item is DirectoryInfo dir) Add(dir, rel + "/");
                    else zip.CreateEntryFromFile(item.FullName, rel, CompressionLevel.Fastest);
                }
                // An empty folder would otherwise leave no trace in the archive, so it gets an
                // entry ending in a slash. The root needs no such entry.
                if (empty && prefix.Length > 0) zip.CreateEntry(prefix);
            }
            Add(root, "");
        }
        catch
        {
            try { Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        // On success the caller owns both the archive and its scratch folder.
        return package;
    }
    public static string Expand(string package, string destinationDirectory, CancellationToken ct = default)
    {
        var name = Path.GetFileName(package);
        // Expects a name ending in Suffix, which IsPackage checks. The folder name is validated
        // the same way as in Pack.
        var baseName = FileStore.ValidateName(name[..^Suffix.Length]);
        long declared = 0; int count = 0;
        using (var zip = ZipFile.OpenRead(package))
            foreach (var e in zip.Entries)
            {
                // Sums the uncompressed sizes the archive declares, before anything is written.
                declared += e.Length;
                if (++count > MaxEntries) throw new InvalidDataException("Pacote de pasta com itens demais.");
            }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destinationDirectory))!);
        // The space check is skipped when the drive is not ready.
        if (drive.IsReady && declared > drive.AvailableFreeSpace) throw new IOException("Espaço em disco insuficiente para extrair a pasta.");
        // Extracting beside the destination keeps the final move on the same volume, and a
        // half-extracted tree never appears under the real name.
        var scratch = Path.Combine(destinationDirectory, ".mg-connect-" + Guid.NewGuid().ToString("N") + ".partial");
        // The finally block removes the partial folder after a failure. After a successful move
        // that folder no longer exists.
        try
        {
            ct.ThrowIfCancellationRequested();
            ZipFile.ExtractToDirectory(package, scratch, overwriteFiles: false);
            for (int attempt = 0; ; attempt++)
            {
                // Tries the plain name first, then name (1), name (2) and so on.
                string target = Path.Combine(destinationDirectory, attempt == 0 ? baseName : baseName + " (" + attempt + ")");
                if (Directory.Exists(target) || File.Exists(target)) continue;
                // If something takes the target between the check and the move, the filter lets
                // the loop try the next name. Any other IOException propagates.
                try { Directory.Move(scratch, target); return target; }
                catch (IOException) when (Directory.Exists(target) || File.Exists(target)) { }
            }
        }
        finally { try { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Non-package paths pass through unchanged, and the order of the array is kept.
    /// </summary>
    public static string[] ExpandAll(string[] paths, CancellationToken ct = default) =>
        paths.Select(path => IsPackage(path) ? Expand(path, Path.GetDirectoryName(path)!, ct) : path).ToArray();
}
