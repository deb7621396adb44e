/*
 * Moves a selection of files over a Wire as one framed exchange: an assist_files header with the
 * count, each file through FileStore, then assist_finish. SendAsync checks every path before
 * sending anything. ReceiveAsync writes into a new random subdirectory of root, which it deletes
 * unless the whole exchange arrives in order.
 */
namespace GalleLio.Core;

/// <summary>Transfere arquivos escolhidos sem sair da sessão explícita do cliente.</summary>
public static class SessionFileBridge
{
    public static async Task SendAsync(Wire wire, string[] paths, CancellationToken ct)
    {
        if (paths.Length is < 1 or > 1024)
            throw new IOException("Selecione entre 1 e 1024 arquivos.");
        // Names are compared ignoring case, matching the receiver's duplicate check, which would
        // otherwise reject the transfer midway.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // Folders, missing files and reparse points are refused before the header goes out, so
            // no partial exchange starts.
            if (Directory.Exists(path)) throw new IOException("Compacte pastas em ZIP antes de transferir.");
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Arquivo indisponível ou vinculado.");
            if (!names.Add(FileStore.ValidateName(Path.GetFileName(path)))) throw new IOException("Envie arquivos com nomes repetidos separadamente.");
        }
        await wire.SendAsync(new("assist_files") { Code = paths.Length }, ct);
        foreach (var path in paths)
            await FileStore.SendFileAsync(wire, path, ct, null, "assist_file", null, null);
        await wire.SendAsync(new("assist_finish"), ct);
    }

    public static async Task<string[]> ReceiveAsync(
        Wire wire, string root, CancellationToken ct, Packet? header = null)
    {
        // The caller may already have read the header to dispatch on its kind.
        header ??= await wire.ReadAsync(ct);
        if (header.Kind == "assist_error") throw new IOException(header.Text);
        if (header.Kind != "assist_files" || header.Code is < 1 or > 1024) throw new InvalidDataException("Seleção de arquivos inválida.");
        // A fresh GUID directory per call keeps separate transfers apart. preserveNames then only
        // touches names within this selection, and those are unique.
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var paths = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var complete = false;
        try
        {
            using var store = new FileStore(directory, preserveNames: true);
            for (int i = 0; i < header.Code; i++)
            {
                var begin = await wire.ReadAsync(ct);
                if (begin.Kind != "assist_file_begin" || !names.Add(FileStore.ValidateName(begin.Name)))
                    throw new InvalidDataException("Início de arquivo inválido.");
                store.Begin(begin.Name!, begin.Size);
                Packet packet;
                // Chunks are read until any other packet kind appears. Only assist_file_end closes
                // the file, and its hash goes to End.
                while ((packet = await wire.ReadAsync(ct)).Kind == "assist_file_chunk")
                    store.Chunk(packet.Data!);
                if (packet.Kind != "assist_file_end")
                    throw new InvalidDataException("Transferência entre sessões incompleta.");
                paths.Add(Path.Combine(directory, store.End(packet.Hash!)));
            }
            if ((await wire.ReadAsync(ct)).Kind != "assist_finish")
                throw new InvalidDataException("Fim de seleção inválido.");
            complete = true;
            return paths.ToArray();
        }
        finally
        {
            // An exception or a wrong trailer leaves complete false and removes the partial
            // directory. Delete errors are swallowed so the original exception propagates.
            if (!complete)
                try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
