/*
 * Appends timestamped lines to one log file per local day under local app data, with writes
 * serialised by a single lock. The first write in a process also deletes log files last written
 * more than 30 days ago. Any failure while logging is swallowed, so callers never see it.
 */
namespace GalleLio.Windows;

public static class DiagnosticLog
{
    static readonly object Gate = new();
    static bool pruned;

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalleLio", "Logs");

    static void Prune()
    {
        if (pruned) return;
        // The flag is set before the loop, so pruning is tried only once per process even if
        // enumeration throws.
        pruned = true;
        foreach (var file in Directory.EnumerateFiles(Folder, "GalleLio-*.log"))
        {
            // A file that cannot be checked or deleted does not stop the rest.
            try { if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-30)) File.Delete(file); }
            catch { }
        }
    }

    public static void Stage(string stage) => Write(stage);
    /// <summary>
    /// A null error adds nothing after the newline, since string concatenation treats null as
    /// empty.
    /// </summary>
    public static void Error(string context, Exception? error) => Write(context + Environment.NewLine + error);

    static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                Prune();
                var path = Path.Combine(Folder, "GalleLio-" + DateTime.Today.ToString("yyyy-MM-dd") + ".log");
                // Past 2,000,000 bytes, the day's file becomes .previous, replacing any earlier
                // one, and a fresh file starts.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) File.Move(path, path + ".previous", true);
                File.AppendAllText(path, $"{DateTime.Now:O} [1.3.0] {text}\n");
            }
        }
        catch { }
    }
}
