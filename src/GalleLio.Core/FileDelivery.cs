/*
 * Copies local files into a target directory without overwriting anything, and expands folder
 * packages through FolderPackage. Each plain file is first written to a temporary .partial file in
 * the target directory and flushed to disk. It is then moved to the first free name, so a
 * half-copied file never appears under a real name.
 */
namespace GalleLio.Core;

public static class FileDelivery
{
    public static string[] Save(string[] sources, string directory, CancellationToken ct = default)
    {
        var saved = new List<string>();
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            if (FolderPackage.IsPackage(source)) { saved.Add(FolderPackage.Expand(source, directory, ct)); continue; }
            var name = FileStore.ValidateName(Path.GetFileName(source));
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            // The temporary file sits in the target directory, so the final move is a rename
            // within that directory.
            var temporary = Path.Combine(directory, ".mg-connect-" + Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                using (var input = File.OpenRead(source))
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536]; int count;
                    while ((count = input.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); }
                    output.Flush(true);
                }
                ct.ThrowIfCancellationRequested();
                // Tries "report.pdf", then "report (1).pdf", "report (2).pdf" and so on until a
                // move succeeds.
                for (var index = 0; ; index++)
                {
                    var destination = Path.Combine(directory, index == 0 ? name : $"{stem} ({index}){extension}");
                    // A directory with that name is skipped. A move that fails because a file
                    // already exists goes on to the next index, while other IO errors propagate.
                    if (Directory.Exists(destination)) continue;
                    try { File.Move(temporary, destination); saved.Add(destination); break; }
                    catch (IOException) when (File.Exists(destination)) { }
                }
            }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        // Saved paths are returned in the order of sources. After a cancellation or failure, the
        // finally block deletes the temporary file.
        return saved.ToArray();
    }
}
