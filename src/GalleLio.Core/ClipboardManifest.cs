/*
 * The clipboard's shapes: its content, a received file, an offered file and the manifest of a
 * copied selection. A manifest lists every item below the picked ones, relative paths joined with
 * backslashes whose first segment is the picked item, in a fixed order, so flat names built from
 * entry indexes match on both sides.
 */
using System.Text.Json;

namespace GalleLio.Core;

public sealed record ClipboardContent(string? Text = null, string[]? Files = null);
public sealed record ClipboardFile(string Path);
public sealed record FileOffer(string Id, string Name, long Size);
public sealed record ManifestEntry(string Path, long Size, bool Directory);

public static class ClipboardManifest
{
    public static ManifestEntry[] Build(string[] picked, CancellationToken ct)
    {
        var entries = new List<ManifestEntry>();
        void Add(ManifestEntry entry)
        {
            ct.ThrowIfCancellationRequested();
            if (entries.Count >= FolderPackage.MaxEntries) throw new IOException($"Seleção com mais de {FolderPackage.MaxEntries} itens. Envie em partes.");
            entries.Add(entry);
        }
        void Walk(DirectoryInfo folder, string prefix)
        {
            // Links are skipped and names sorted, so the same tree always gives the same indexes.
            foreach (var item in folder.EnumerateFileSystemInfos().Where(i => !i.Attributes.HasFlag(FileAttributes.ReparsePoint)).OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                var path = prefix + "\\" + FileStore.ValidateName(item.Name);
                if (item is DirectoryInfo directory) { Add(new(path, 0, true)); Walk(directory, path); }
                else Add(new(path, ((FileInfo)item).Length, false));
            }
        }
        foreach (var path in picked)
        {
            var full = Path.TrimEndingDirectorySeparator(path);
            var name = FileStore.ValidateName(Path.GetFileName(full));
            if (Directory.Exists(full)) { Add(new(name, 0, true)); Walk(new DirectoryInfo(full), name); }
            else Add(new(name, new FileInfo(full).Length, false));
        }
        return entries.ToArray();
    }

    public static byte[] Serialize(ManifestEntry[] entries) => JsonSerializer.SerializeToUtf8Bytes(entries);

    public static ManifestEntry[] Parse(byte[] data)
    {
        var entries = JsonSerializer.Deserialize<ManifestEntry[]>(data) ?? throw new InvalidDataException("Lista de arquivos inválida.");
        // Every segment must be a plain name, so no entry leaves the folder it is received into.
        if (entries.Length > FolderPackage.MaxEntries || entries.Any(e => e is null || e.Size < 0 || e.Path.Split('\\').Any(s => { try { FileStore.ValidateName(s); return false; } catch (InvalidDataException) { return true; } })))
            throw new InvalidDataException("Lista de arquivos inválida.");
        return entries;
    }

    public static string[] TopLevel(ManifestEntry[] entries) =>
        entries.Select(e => e.Path.Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
