/*
 * Runs as a helper in the user's session that validates its launch arguments, hosts a WPF message
 * loop and, inside it, talks to the service over a Wire. RunCore rejects a LocalSystem identity, a
 * malformed pipe name or a non-positive parent id. It then starts the Application, whose Startup
 * handler awaits HandleAsync and shuts the loop down with its exit code. RunOfferAsync puts the
 * technician's manifest on the clipboard as virtual files. When a paste asks for data, it requests
 * the download and streams the announced files into a per-offer temporary folder. The clipboard
 * tracker and pending paste task are shared between the clipboard callback and the receive loop
 * under one lock.
 */
using System.IO;
using System.Buffers;
using System.IO.Pipes;
using GalleLio.Core;
using System.Windows.Interop;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
namespace GalleLio.Windows;

internal static partial class SessionAssistant
{
	[DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint process);
	[DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool GetUserObjectInformationW(IntPtr handle, int index, StringBuilder value, uint size, out uint required);
	[DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr handle);
	[DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

	/// <summary>
	/// Throws unless the input desktop can be opened and its name (information index 2) is exactly
	/// "Default", so the secure logon, lock or UAC desktops are refused; the handle is closed on
	/// every path.
	/// </summary>
	private static void RequireUserDesktop()
	{
		IntPtr desktop = OpenInputDesktop(0, false, 0x0001);
		if (desktop == IntPtr.Zero) throw new IOException("Entre ou desbloqueie o Windows para usar copiar/colar e Manutenção.");
		try
		{
			var name = new StringBuilder(256);
			// The buffer holds 256 UTF-16 characters, which is why 512 bytes is passed as its
			// size.
			if (!GetUserObjectInformationW(desktop, 2, name, 512, out _) || name.ToString() != "Default")
				throw new IOException("Conclua o login, desbloqueio ou aviso do UAC antes de usar copiar/colar e Manutenção.");
		}
		finally { CloseDesktop(desktop); }
	}

	public static int Run(string pipeName, int parentId)
	{
		// Any escaping exception becomes exit code 1, distinct from the validation exit code 2
		// returned by Reject.
		try { return RunCore(pipeName, parentId); } catch (Exception ex) { DiagnosticLog.Stage($"diagnóstico auxiliar: falha na inicialização ({ex.GetType().Name}, 0x{ex.HResult:X8})"); return 1; }
	}
	private static int Reject(string reason)
	{
		DiagnosticLog.Stage("diagnóstico auxiliar: validação recusada — " + reason);
		return 2;
	}
	private static int RunCore(string pipeName, int parentId)
	{
		DiagnosticLog.Stage("diagnóstico auxiliar: entrada no processo");
		using var identity = WindowsIdentity.GetCurrent();
		if (identity.IsSystem) return Reject("identidade LocalSystem");
		// Accepts only the prefix followed by exactly 32 hex digits, the Guid "N" form with no
		// dashes or braces.
		if (!pipeName.StartsWith("GalleLio.Assist.", StringComparison.Ordinal) ||
			!Guid.TryParseExact(pipeName["GalleLio.Assist.".Length..], "N", out _))
			return Reject("formato do canal inválido");
		if (parentId <= 0) return Reject("identificador do processo pai inválido");
		DiagnosticLog.Stage("diagnóstico auxiliar: validações iniciais concluídas");
		var stop = new CancellationTokenSource();
		try
		{
			// Explicit shutdown keeps the loop alive with no windows; it ends only through the
			// Shutdown call in the Startup handler.
			var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
			int result = 1;
			// Startup runs on the UI thread, so HandleAsync and any clipboard work it does start
			// on that dispatcher.
			application.Startup += async (_, _) =>
			{
				try
				{
					await HandleAsync(pipeName, parentId, stop);
					result = 0;
				}
				catch (Exception ex) { DiagnosticLog.Error("auxiliar da sessão", ex); }
				finally { stop.Cancel(); application.Shutdown(result); }
			};
			application.Run();
			return result;
		}
		finally
		{
			// Disposed only after application.Run returns, so late Cancel calls elsewhere may meet
			// a disposed source.
			stop.Dispose();
		}
	}
	/// <summary>
	/// Any read outcome, whether a message, a closed pipe or an error, is treated as the end of the
	/// session and cancels stop.
	/// </summary>
	private static async Task WatchDisconnectAsync(Wire wire, CancellationTokenSource stop)
	{
		try { await wire.ReadAsync(stop.Token); } catch { }
		finally { try { stop.Cancel(); } catch (ObjectDisposedException) { } }
	}
	private static async Task RunOfferAsync(Wire wire, Packet request, string cache, CancellationToken ct)
	{
		var entries = ClipboardManifest.Parse(request.Data ?? throw new IOException("Lista ausente."));
		// Keys are flat names built from each file's position in the manifest; directories are
		// left out, so the service can only send announced files at their announced sizes.
		var sizes = entries.Select((file, index) => (Entry: file, Index: index)).Where(file => !file.Entry.Directory).ToDictionary(
			file => ClipboardSession.FlatName(file.Index), file => file.Entry.Size, StringComparer.OrdinalIgnoreCase);
		string folder = Path.Combine(cache, "Colar-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		object gate = new();
		VirtualFileClipboard.IncomingTracker? tracker = null;
		TaskCompletionSource<string[]>? pending = null;
		var open = new Dictionary<string, (FileStream Stream, string Path, long Written, long Expected)>(StringComparer.OrdinalIgnoreCase);
		bool Waiting()
		{
			lock (gate) return pending?.Task is { } task && !task.IsCompleted;
		}
		try
		{
			await VirtualFileClipboard.OfferAsync(entries, async current =>
			{
				TaskCompletionSource<string[]> waiting;
				// Each paste request replaces the tracker and pending task under gate; the receive
				// loop reads both under the same lock.
				lock (gate) { tracker = current; pending = waiting = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously); }
				DiagnosticLog.Stage("colar: pedindo os arquivos ao serviço");
				await wire.SendAsync(new Packet("assist_offer_download"), ct);
				return await waiting.Task;
			}, () => wire.SendAsync(new Packet("assist_offer_abandoned"), ct), flat: true,
				pasting: () => wire.SendAsync(new Packet("assist_offer_pasting"), ct));
			// Taken after the offer is placed, so any later change in the sequence number means
			// the clipboard was replaced.
			uint offerSequence = GetClipboardSequenceNumber();
			await wire.SendAsync(new Packet("assist_offer_ready"), ct);
			DiagnosticLog.Stage($"colar: lista do técnico pronta na área de transferência ({entries.Length} itens)");
			using var control = CancellationTokenSource.CreateLinkedTokenSource(ct);
			var receive = Task.Run(async () =>
			{
				while (true)
				{
					var message = await wire.ReadAsync(control.Token);
					VirtualFileClipboard.IncomingTracker? current;
					lock (gate) current = tracker;
					if (message.Kind == "assist_file_begin")
					{
						string target = message.Name ?? "";
						// A begin message is refused unless its name is in the manifest and its
						// size matches exactly.
						if (!sizes.TryGetValue(target, out long size) || size != message.Size) throw new IOException("Arquivo fora da lista.");
						if (open.Remove(target, out var previous)) previous.Stream.Dispose();
						string destination = Path.Combine(folder, target);
						// A buffer size of 1 disables FileStream buffering, and FileShare.Delete
						// lets the folder be removed while a reader holds the file.
						var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete, 1);
						open[target] = (output, destination, 0, size);
						current?.Started(target, destination, size);
					}
					else if (message.Kind == "assist_file_chunk")
					{
						if (message.Name is null || message.Data is null || !open.TryGetValue(message.Name, out var state)) throw new IOException("Dados fora de ordem.");
						// For example, with 60 of 100 bytes written, a 50-byte chunk gives 110 and
						// is refused.
						if (state.Written + message.Data.Length > state.Expected) throw new IOException("Arquivo maior que o anunciado.");
						await state.Stream.WriteAsync(message.Data, control.Token);
						open[message.Name] = state with { Written = state.Written + message.Data.Length };
						current?.Progress(message.Name, state.Written + message.Data.Length);
					}
					else if (message.Kind == "assist_file_end")
					{
						if (message.Name is null || !open.Remove(message.Name, out var state)) throw new IOException("Fim fora de ordem.");
						await state.Stream.DisposeAsync();
						// A short file is reported with a null path, the same as a failed one.
						current?.Finished(message.Name, state.Written == state.Expected ? state.Path : null);
					}
					else if (message.Kind == "assist_file_fail")
					{
						if (message.Name is not null && open.Remove(message.Name, out var bad)) await bad.Stream.DisposeAsync();
						if (message.Name is not null) current?.Finished(message.Name, null);
					}
					else if (message.Kind == "assist_download_done")
					{
						TaskCompletionSource<string[]>? waiting;
						lock (gate) waiting = pending;
						// Code 0 completes the paste request with an empty array; any other code
						// fails it with the service's text.
						if (message.Code == 0) waiting?.TrySetResult(Array.Empty<string>());
						else waiting?.TrySetException(new IOException(message.Text ?? "Transferência interrompida."));
						DiagnosticLog.Stage(message.Code == 0 ? "colar: todos os arquivos recebidos" : "colar: transferência interrompida");
					}
					else throw new IOException("Mensagem inválida do serviço.");
				}
			}, control.Token);
			// The wait is limited to 12 hours (43,200,000 ms) and checked once a second. It ends
			// early when the clipboard has changed and no paste is waiting for data.
			long deadline = Environment.TickCount64 + 12L * 60 * 60 * 1000;
			while (!receive.IsCompleted && Environment.TickCount64 < deadline)
			{
				await Task.WhenAny(receive, Task.Delay(1_000, ct));
				if (GetClipboardSequenceNumber() != offerSequence && !Waiting()) break;
			}
			if (receive.IsFaulted && !ct.IsCancellationRequested) DiagnosticLog.Error("colar sem esperar (auxiliar)", receive.Exception!.GetBaseException());
			// Fails any still-waiting paste so the clipboard callback does not wait forever.
			lock (gate) pending?.TrySetException(new IOException("A sessão terminou durante a colagem."));
			control.Cancel();
			// The receive loop is awaited, so no file message is still writing when finally closes the
			// streams and deletes the folder.
			try { await receive; } catch { }
			if (!ct.IsCancellationRequested) try { await wire.SendAsync(new Packet("assist_offer_end"), ct); } catch { }
		}
		finally
		{
			foreach (var state in open.Values) try { state.Stream.Dispose(); } catch { }
			// Received files exist only for the lifetime of the offer; the whole folder is deleted
			// when it ends.
			try { Directory.Delete(folder, true); } catch { }
		}
	}
}
