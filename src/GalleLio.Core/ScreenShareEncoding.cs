/*
 * Packs a screen update into one binary message and reads it back, and turns BGRA pixel blocks
 * into compact lossless payloads. Serialize writes a fixed 26-byte header, the UTF-8 monitor id, a
 * two-byte block count, and then each block's 13-byte header followed by its data. Parse walks the
 * same layout and rejects any field that is out of range. LosslessTiles.Encode stores each row as
 * per-channel differences from the previous pixel, drops alpha and Brotli-compresses the result.
 * Decode reverses both steps, so a block's width and height must travel alongside its data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace GalleLio.Core
;

public sealed record ScreenFrame( byte[] Pixels, int Width, int Height, int ScreenWidth, int ScreenHeight, string MonitorId, byte Cursor, int Quality );

public enum ScreenCodec : byte { Jpeg = 1, LosslessBgra = 2 }

/// <summary>Bloco de tela com compressão sem perdas por monitor, área alterada ou tile.</summary>
public sealed record ScreenRect(ScreenCodec Codec, int X, int Y, int Width, int Height, ReadOnlyMemory<byte> Data);

/// <summary>Envelope binário da área de tela. Não usa MessagePack/JSON para não encodar bytes como BigInteger e expandir o payload.</summary>
public sealed record ScreenUpdate(bool Reset, uint Sequence, int ScreenWidth, int ScreenHeight, int FrameWidth, int FrameHeight, byte Cursor, string MonitorId, ScreenRect[] Rects)
{
    public const string Mode = "video:tiles1", Kind = "screen", AckKind = "screen_ack", RefreshKind = "screen_refresh";
    private const byte Magic = (byte)'S', Version = 1;
    public const int MaxDimension = 8192;

    public byte[] Serialize()
    {
        byte[] monitor = Encoding.UTF8.GetBytes(MonitorId);
        if (monitor.Length > 512) throw new InvalidDataException("Identificador de monitor muito longo.");
        // The size is computed up front: 26 header bytes plus 2 for the block count make 28, then
        // the monitor bytes, then 13 header bytes plus the payload for each block. For example, a
        // 4-byte id and one 100-byte block need 28 + 4 + 113 = 145 bytes.
        byte[] data = new byte[28 + monitor.Length + Rects.Sum(r => 13 + r.Data.Length)];
        var s = data.AsSpan();
        s[0] = Magic; s[1] = Version; s[2] = Reset ? (byte)1 : (byte)0; s[3] = Cursor;
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], Sequence);
        BinaryPrimitives.WriteInt32LittleEndian(s[8..], ScreenWidth);
        BinaryPrimitives.WriteInt32LittleEndian(s[12..], ScreenHeight);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], FrameWidth);
        BinaryPrimitives.WriteInt32LittleEndian(s[20..], FrameHeight);
        BinaryPrimitives.WriteUInt16LittleEndian(s[24..], (ushort)monitor.Length);
        monitor.CopyTo(s[26..]);
        int pos = 26 + monitor.Length;
        // The checked cast throws OverflowException above 65535 blocks, because the count field
        // holds only two bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(s[pos..], checked((ushort)Rects.Length));
        pos += 2;
        foreach (var r in Rects)
        {
            s[pos] = (byte)r.Codec;
            BinaryPrimitives.WriteUInt16LittleEndian(s[(pos + 1)..], (ushort)r.X);
            BinaryPrimitives.WriteUInt16LittleEndian(s[(pos + 3)..], (ushort)r.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(s[(pos + 5)..], (ushort)r.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(s[(pos + 7)..], (ushort)r.Height);
            BinaryPrimitives.WriteInt32LittleEndian(s[(pos + 9)..], r.Data.Length);
            pos += 13;
            r.Data.Span.CopyTo(s[pos..]);
            pos += r.Data.Length;
        }
        return data;
    }

    public static ScreenUpdate Parse(byte[] data)
    {
        var s = data.AsSpan();
        // 28 bytes is the smallest valid message: the header, an empty monitor id and the block
        // count.
        if (s.Length < 28 || s[0] != Magic || s[1] != Version)
            throw new InvalidDataException("Atualização de tela inválida.");
        bool reset = (s[2] & 1) != 0;
        byte cursor = s[3];
        uint seq = BinaryPrimitives.ReadUInt32LittleEndian(s[4..]);
        int sw = BinaryPrimitives.ReadInt32LittleEndian(s[8..]), sh = BinaryPrimitives.ReadInt32LittleEndian(s[12..]);
        int fw = BinaryPrimitives.ReadInt32LittleEndian(s[16..]), fh = BinaryPrimitives.ReadInt32LittleEndian(s[20..]);
        // The reported screen size may reach 16384 per side, while the frame size is capped at
        // MaxDimension.
        if (sw is < 1 or > 16_384 || sh is < 1 or > 16_384 || fw is < 1 or > MaxDimension || fh is < 1 or > MaxDimension)
            throw new InvalidDataException("Dimensões de tela inválidas.");
        int monLen = BinaryPrimitives.ReadUInt16LittleEndian(s[24..]);
        // Requiring 28 + monLen bytes guarantees that the two-byte block count after the id can
        // still be read.
        if (monLen > 512 || 28 + monLen > s.Length) throw new InvalidDataException("Monitor inválido.");
        string monitor = Encoding.UTF8.GetString(s.Slice(26, monLen));
        int pos = 26 + monLen;
        int count = BinaryPrimitives.ReadUInt16LittleEndian(s[pos..]);
        pos += 2;
        var rects = new ScreenRect[count];
        for (int i = 0; i < count; i++)
        {
            if (pos + 13 > s.Length) throw new InvalidDataException("Bloco de tela truncado.");
            var codec = (ScreenCodec)s[pos];
            int x = BinaryPrimitives.ReadUInt16LittleEndian(s[(pos + 1)..]), y = BinaryPrimitives.ReadUInt16LittleEndian(s[(pos + 3)..]);
            int w = BinaryPrimitives.ReadUInt16LittleEndian(s[(pos + 5)..]), h = BinaryPrimitives.ReadUInt16LittleEndian(s[(pos + 7)..]);
            int len = BinaryPrimitives.ReadInt32LittleEndian(s[(pos + 9)..]);
            pos += 13;
            // Each block must lie inside the frame, and its length must fit in the bytes that
            // remain. For example, with fw 1920, a block at x 1900 may be at most 20 wide.
            if (codec is not (ScreenCodec.Jpeg or ScreenCodec.LosslessBgra) || w < 1 || h < 1 || x + w > fw || y + h > fh || len < 0 || len > s.Length - pos)
                throw new InvalidDataException("Bloco de tela inválido.");
            // AsMemory slices the input array without copying, so later changes to that array show
            // through in the parsed blocks.
            rects[i] = new ScreenRect(codec, x, y, w, h, data.AsMemory(pos, len));
            pos += len;
        }
        // Any bytes left after the last block make the message invalid.
        if (pos != s.Length) throw new InvalidDataException("Atualização de tela com dados extras.");
        return new ScreenUpdate(reset, seq, sw, sh, fw, fh, cursor, monitor, rects);
    }
}

/// <summary>Codec puro sem perdas para blocos BGRA retangulares.</summary>
public static class LosslessTiles
{
    public static byte[] Encode(byte[] bgra, int stride, int x, int y, int width, int height)
    {
        // Each pixel takes three bytes because alpha is not stored.
        var raw = new byte[width * height * 3];
        int o = 0;
        for (int row = 0; row < height; row++)
        {
            int src = (y + row) * stride + x * 4;
            // The predictors reset at the start of every row, so each row's first pixel is stored
            // as is and rows decode independently.
            byte pb = 0, pg = 0, pr = 0;
            for (int col = 0; col < width; col++)
            {
                byte b = bgra[src], g = bgra[src + 1], r = bgra[src + 2];
                // Byte subtraction wraps modulo 256. For example, b 10 after pb 250 is stored as
                // 16, and Decode adds 250 + 16 = 266, which wraps back to 10.
                raw[o++] = (byte)(b - pb); raw[o++] = (byte)(g - pg); raw[o++] = (byte)(r - pr);
                pb = b; pg = g; pr = r;
                src += 4;
            }
        }
        var comp = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
        // Quality 1 favours speed over ratio, and 22 is the log2 of the window size.
        if (!BrotliEncoder.TryCompress(raw, comp, out int len, 1, 22)) throw new IOException("Falha ao compactar a tela.");
        // Copying trims the worst-case buffer down to the actual compressed length.
        return comp.AsSpan(0, len).ToArray();
    }

    public static byte[] Decode(ReadOnlySpan<byte> data, int width, int height)
    {
        int expected = checked(width * height * 3);
        var raw = new byte[expected];
        // The decompressed size must equal width*height*3 exactly, so a payload made for other
        // dimensions is rejected.
        if (!BrotliDecoder.TryDecompress(data, raw, out int n) || n != expected) throw new InvalidDataException("Bloco sem perdas inválido.");
        var bgra = new byte[width * height * 4];
        int s = 0, d = 0;
        for (int row = 0; row < height; row++)
        {
            byte pb = 0, pg = 0, pr = 0;
            for (int col = 0; col < width; col++)
            {
                // Running sums undo the per-row deltas, and every pixel comes out opaque because
                // alpha was dropped.
                pb += raw[s++]; pg += raw[s++]; pr += raw[s++];
                bgra[d++] = pb; bgra[d++] = pg; bgra[d++] = pr; bgra[d++] = 255;
            }
        }
        return bgra;
    }
}
