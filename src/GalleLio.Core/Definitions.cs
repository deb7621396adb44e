/*
 * Contracts the Core uses for screen capture, cursor shapes, host audio, clipboard sharing, file
 * reception and session actions. Clipboard support is split into small interfaces, so one agent
 * can offer change sequence numbers, path listing, snapshot release or destination choice
 * separately.
 */
namespace GalleLio.Core;

public static class ScreenCursor
{
    /// <summary>
    /// Cursor shapes as byte codes 1 to 14; no constant takes 0.
    /// </summary>
    public const byte Arrow = 1, IBeam = 2, Wait = 3, Cross = 4,
        UpArrow = 5, SizeNWSE = 6, SizeNESW = 7, SizeWE = 8,
        SizeNS = 9, SizeAll = 10, No = 11, Hand = 12, AppStarting = 13, Help = 14;
}

/// Fonte de áudio do host.
public interface IAudioSource : IDisposable
{
    int SampleRate { get; }
    /// <summary>
    /// Fills a buffer of 16-bit signed samples, waiting at most timeoutMs.
    /// </summary>
    int Read(short[] buffer, int timeoutMs);
}

/// Leitura do clipboard e escrita de texto ou ficheiros nele.
public interface IClipboardAgent
{
    Task<ClipboardContent> ReadAsync(CancellationToken ct);
    Task SetTextAsync(string text, CancellationToken ct);
    Task SetFilesAsync(string[] paths, CancellationToken ct);
}

/// Libertação explícita de um snapshot do clipboard.
public interface IClipboardSnapshotLifetime
{
    void ReleaseSnapshot(ClipboardContent content);
}

/// Número de sequência das alterações do clipboard.
public interface IClipboardChangeSource
{
    uint Sequence { get; }
}

/// Lista os caminhos presentes no clipboard do sistema.
public interface IClipboardPathSource
{
    Task<string[]> ListPathsAsync(CancellationToken ct);
}

/// Escolhe o destino dos ficheiros recebidos pelo clipboard.
public interface IClipboardFileDestination
{
    Task ChooseDestinationAsync(ClipboardFile[] files);
}
/// Escolha de destino que pode ser cancelada.
public interface ICancellableClipboardFileDestination : IClipboardFileDestination
{
    /// <summary>
    /// Same choice as the base method, with a token to cancel it.
    /// </summary>
    Task ChooseDestinationAsync(ClipboardFile[] files, CancellationToken ct);
}

/// Recebe o andamento da recepção de ficheiros.
public interface IIncomingSink
{
    void Started(string name, string path, long size);
    void Progress(string name, long received);
    void Finished(string name, string final);
}


public interface IDeferredClipboardTarget
{
    /// <summary>
    /// The target calls download with its own sink, which reports Started, Progress and Finished.
    /// Abandoned and the optional pasting callback signal the other outcomes.
    /// </summary>
    Task OfferAsync(ManifestEntry[] entries, Func<IIncomingSink, Task> download, Action abandoned,
        Action? pasting = null);
}

/// Ações oferecidas ao Core durante uma sessão de desktop.
public interface IDesktopSessionActions
{
    /// Abre uma ferramenta integrada.
    Task ToolAsync(string tool, CancellationToken ct);

    /// Abre o diretório de um caminho.
    Task OpenFileLocationAsync(string path, CancellationToken ct);
}

/// Origem dos pixels do ecrã.
public interface IScreenSource
{
    /// <summary>
    /// The caller passes back a buffer for reuse between captures.
    /// </summary>
    ScreenFrame CaptureFrame(byte[] reuse);
    /// <summary>
    /// Encodes BGRA pixels of the given size at the requested quality.
    /// </summary>
    byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality);
}

public enum BackgroundAccessAction
{
    None,
    StartNormal,
    StartInstalled,
}
