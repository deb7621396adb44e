/*
 * The helper's side of each request InstalledSessionBridge sends: it connects to the service's
 * pipe, checks that the server is the process that started it, reads one request and answers it
 * with the user's clipboard, files, folders and tools.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using GalleLio.Core;

namespace GalleLio.Windows;

internal static partial class SessionAssistant
{
	/// <summary>The maintenance tools a technician may open, by name.</summary>
	internal static readonly Dictionary<string, string> Tools = new(StringComparer.OrdinalIgnoreCase)
	{
		["taskmgr"] = "taskmgr.exe", ["cmd"] = "cmd.exe", ["control"] = "control.exe", ["msinfo32"] = "msinfo32.exe", ["explorer"] = "explorer.exe",
	};

	private static string Cache => Path.Combine(Path.GetTempPath(), "GalleLio");
	private static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

	private static async Task HandleAsync(string pipeName, int parentId, CancellationTokenSource stop)
	{
		var ct = stop.Token;
		await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		await pipe.ConnectAsync(10_000, ct);
		if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var server) || server != (uint)parentId)
			throw new IOException("O canal do serviço não pôde ser autenticado.");
		using var wire = new Wire(pipe, ct);
		var request = await wire.ReadAsync(ct);
		DiagnosticLog.Stage("diagnóstico auxiliar: pedido " + request.Kind);
		try
		{
			switch (request.Kind)
			{
				case "assist_list":
					RequireUserDesktop();
					var listed = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : null;
					await wire.SendAsync(new Packet("assist_list", null, listed is null ? null : JsonSerializer.SerializeToUtf8Bytes(listed)), ct);
					break;
				case "assist_read":
					RequireUserDesktop();
					if (Clipboard.ContainsText())
					{
						var text = Clipboard.GetText();
						if (text.Length > ClipboardSession.MaxTextCharacters) throw new IOException("Texto muito grande. Envie como arquivo.");
						await wire.SendAsync(new Packet("assist_text", text), ct);
					}
					else if (Clipboard.ContainsFileDropList())
					{
						// Nothing more is read from the service, so a closed pipe stops the upload.
						_ = WatchDisconnectAsync(wire, stop);
						await SessionFileBridge.SendAsync(wire, Clipboard.GetFileDropList().Cast<string>().ToArray(), ct);
					}
					else throw new IOException("Copie texto ou arquivos antes de usar este botão.");
					break;
				case "assist_text":
					RequireUserDesktop();
					Clipboard.SetText(request.Text ?? "");
					await wire.SendAsync(new Packet("assist_done"), ct);
					break;
				case "assist_publish":
					RequireUserDesktop();
					await wire.SendAsync(new Packet("assist_ready"), ct);
					var published = new StringCollection();
					published.AddRange(await SessionFileBridge.ReceiveAsync(wire, Cache, ct));
					Clipboard.SetFileDropList(published);
					await wire.SendAsync(new Packet("assist_done"), ct);
					break;
				case "assist_save" or "assist_location":
					// The files are saved in the user's Downloads; the reply lists where, one per file.
					await wire.SendAsync(new Packet("assist_ready"), ct);
					var received = await SessionFileBridge.ReceiveAsync(wire, Cache, ct);
					Directory.CreateDirectory(Downloads);
					var saved = FileDelivery.Save(received, Downloads, ct);
					try { Directory.Delete(Path.GetDirectoryName(received[0])!, true); } catch (IOException) { }
					if (request.Kind == "assist_location") Reveal(saved[0]);
					await wire.SendAsync(new Packet("assist_done", null, JsonSerializer.SerializeToUtf8Bytes(saved)), ct);
					break;
				case "assist_user_location":
					Reveal(request.Text ?? "");
					await wire.SendAsync(new Packet("assist_done"), ct);
					break;
				case "assist_tool":
					RequireUserDesktop();
					if (!Tools.TryGetValue(request.Text ?? "", out var tool)) throw new IOException("Ferramenta desconhecida.");
					using (Process.Start(new ProcessStartInfo(tool) { UseShellExecute = true })) { }
					await wire.SendAsync(new Packet("assist_done"), ct);
					break;
				case "assist_offer":
					RequireUserDesktop();
					await RunOfferAsync(wire, request, Cache, ct);
					break;
				default: throw new InvalidDataException("Pedido desconhecido do serviço.");
			}
		}
		catch (Exception error) when (!ct.IsCancellationRequested && error is IOException or InvalidDataException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
		{
			await wire.SendAsync(new Packet("assist_error", error.Message), ct);
		}
	}

	/// <summary>Opens Explorer with the item selected; only an existing, fully qualified path.</summary>
	private static void Reveal(string path)
	{
		if (!Path.IsPathFullyQualified(path) || !(File.Exists(path) || Directory.Exists(path))) throw new IOException("Arquivo não encontrado neste computador.");
		using (Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false })) { }
	}
}
