/*
 * Asks the relay's server for the newest installer and downloads it. CheckAsync answers null when
 * the server has none newer than this version. DownloadAsync writes a .partial file, checks its
 * size and SHA-256 against the announcement, and only then gives it its name.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using GalleLio.Core;

namespace GalleLio.Windows;

internal static class UpdateChannel
{
    public static async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken ct)
    {
        UpdateInfo info;
        try { info = await LicensingApi.Request<UpdateInfo>("api/update/latest", null, null, RelayAddress.Endpoint, ct); }
        catch (LicensingException error) when (error.StatusCode == HttpStatusCode.NotFound) { return null; }
        return Version.TryParse(info.Version, out var offered) && offered > current ? info : null;
    }

    public static async Task<string> DownloadAsync(UpdateInfo info, string folder, CancellationToken ct, Action<long, long>? progress = null)
    {
        var name = FileStore.ValidateName(info.File);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var partial = path + ".partial";
        using var http = new HttpClient { BaseAddress = LicensingApi.Base(RelayAddress.Endpoint), Timeout = Timeout.InfiniteTimeSpan };
        using var response = await http.GetAsync("api/update/" + Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new IOException("Instalador indisponível no servidor.");
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                for (int count; (count = await input.ReadAsync(buffer, ct)) > 0;)
                {
                    if ((received += count) > info.Size) break;
                    digest.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), ct);
                    progress?.Invoke(received, info.Size);
                }
            }
            if (received != info.Size || Convert.ToHexString(digest.GetHashAndReset()) != info.Sha256.ToUpperInvariant())
                throw new InvalidDataException("O instalador baixado não confere. Tente atualizar de novo.");
            File.Move(partial, path, true);
            return path;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
