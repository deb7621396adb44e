/*
 * Frames messages on one stream with a 4-byte big-endian length prefix. JSON packets carry the
 * plain length. Screen bodies set bit 0x40000000 and audio bodies set bit 0x20000000, and
 * ReadAsync clears these bits to decide how to build the Packet. All three senders share one
 * semaphore, so one message's prefix and body are never interleaved with another writer's. Writes
 * use the shutdown token given at construction, while each call's own token only bounds the wait
 * for the lock.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace GalleLio.Core;

public sealed class Wire : IDisposable
{
    /// <summary>
    /// 8 MiB (8388608, bit 23), well below both flag bits, so a masked length never overlaps a
    /// flag.
    /// </summary>
    public const int MaxPacket = 8 * 1024 * 1024;
    /// <summary>
    /// Count 1 makes this a lock held across prefix, body and flush.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1);
    private Stream stream;
    private CancellationToken shutdown;

    /// <summary>
    /// Bit 30 marks screen bytes, so a flagged prefix is still a positive int.
    /// </summary>
    public const int BinaryFlag = 0x40000000;
    public Wire(Stream stream, CancellationToken shutdown = default)
    { this.stream = stream; this.shutdown = shutdown; }

    public async Task SendAsync(Packet packet, CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(packet);
        if (body.Length > MaxPacket) throw new InvalidDataException("Pacote excede o limite.");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, body.Length);
        // The caller's token cancels only the wait; after the lock is taken, it is checked once
        // more before any byte is written.
        await writer.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            await stream.WriteAsync(prefix, shutdown);
            await stream.WriteAsync(body, shutdown);
            await stream.FlushAsync(shutdown);
        }
        finally { writer.Release(); }
    }

    public async Task SendScreenAsync(byte[] body, CancellationToken ct = default)
    {
        // Empty bodies are refused because ReadAsync rejects length 0.
        if (body.Length is 0 or > MaxPacket) throw new InvalidDataException("Pacote de tela excede o limite.");
        var prefix = new byte[4];
        // A 1000-byte frame gives prefix 0x400003E8.
        BinaryPrimitives.WriteInt32BigEndian(prefix, body.Length | BinaryFlag);
        await writer.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            await stream.WriteAsync(prefix, shutdown);
            await stream.WriteAsync(body, shutdown);
            await stream.FlushAsync(shutdown);
        }
        finally { writer.Release(); }
    }

    public const int AudioFlag = 0x20000000;

    public async Task SendAudioAsync(byte[] body, CancellationToken ct = default)
    {
        // Audio is capped at 64 KiB (65536), and ReadAsync enforces the same cap.
        if (body.Length is 0 or > 64 * 1024) throw new InvalidDataException("Pacote de áudio excede o limite.");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, body.Length | AudioFlag);
        await writer.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            await stream.WriteAsync(prefix, shutdown);
            await stream.WriteAsync(body, shutdown);
            await stream.FlushAsync(shutdown);
        }
        finally { writer.Release(); }
    }

    public async Task<Packet> ReadAsync(CancellationToken ct = default)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, ct);
        var len = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // A prefix with the sign bit set is negative, so it is never taken as flagged and fails
        // the length check. The screen flag is tested first, and a prefix with both bits keeps the
        // audio bit, which exceeds MaxPacket and is rejected.
        bool screen = len > 0 && (len & BinaryFlag) != 0;
        if (screen) len &= ~BinaryFlag;
        bool audio = !screen && len > 0 && (len & AudioFlag) != 0;
        if (audio)
        {
            len &= ~AudioFlag;
            if (len > 64 * 1024)
                throw new InvalidDataException("Tamanho de áudio inválido.");
        }
        // This rejects zero, negative and oversized lengths for all three kinds.
        if (len <= 0 || len > MaxPacket) throw new InvalidDataException("Tamanho de pacote inválido.");
        var body = new byte[len];
        await stream.ReadExactlyAsync(body, ct);
        // Raw frames skip JSON and go out as a Packet of kind "screen" with the bytes as its third
        // argument.
        if (screen) return new Packet("screen", null, body, null, 0, null, 0, 0, 0, false, null);
        if (audio) return new Packet("audio", null, body, null, 0, null, 0, 0, 0, false, null);
        var packet = JsonSerializer.Deserialize<Packet>(body)
            ?? throw new InvalidDataException("Pacote vazio.");
        // A JSON packet must name a non-blank Kind.
        if (string.IsNullOrWhiteSpace(packet.Kind)) throw new InvalidDataException("Tipo ausente.");
        return packet;
    }

    public void Dispose() => stream.Dispose();
}
