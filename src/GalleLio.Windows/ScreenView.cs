/*
 * Turns raw screen-update messages into pixels on a WPF Image. Decode is static and only parses
 * the message, turning each region into Bgr32 bytes with four bytes per pixel. Paint owns the one
 * bitmap, writes those regions into it, follows the cursor kind and rolls up statistics over
 * windows of about one second. Clear drops the bitmap, so the next non-reset update reports that a
 * full refresh is needed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleLio.Core;

namespace GalleLio.Windows;

internal sealed class ScreenView
{
    private WriteableBitmap? bitmap;
    /// <summary>
    /// Starts at 0, so an update with kind 0 leaves the target's cursor untouched.
    /// </summary>
    private byte cursor;
    private long windowStart = Environment.TickCount64;
    private int frames;
    private int bytes;
    /// <summary>
    /// Starts at 0, so the first refresh request passes once the tick count is past 1000.
    /// </summary>
    private long lastRefreshRequest;
    /// <summary>
    /// Set while a needed full refresh waits out that one-second limit, so a later update asks.
    /// </summary>
    private bool refreshPending;

    public string Stats { get; private set; } = "";

    public static Decoded Decode(byte[] data)
    {
        var update = ScreenUpdate.Parse(data);
        // One entry per update rect, in the same order, so later rects overwrite earlier ones
        // where they overlap in Paint.
        var regions = new (Int32Rect Rect, byte[] Pixels)[update.Rects.Length];
        for (var i = 0; i < update.Rects.Length; i++)
        {
            var rect = update.Rects[i];
            // Any codec other than LosslessBgra is decoded as JPEG.
            var pixels = rect.Codec == ScreenCodec.LosslessBgra
                ? LosslessTiles.Decode(rect.Data.Span, rect.Width, rect.Height)
                : DecodeJpeg(rect.Data, rect.Width, rect.Height);
            regions[i] = (new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height), pixels);
        }
        // Throughput counts the received message length, not the decoded size.
        return new Decoded(update, regions, data.Length);
    }

    private static byte[] DecodeJpeg(ReadOnlyMemory<byte> data, int width, int height)
    {
        using var stream = new MemoryStream(data.ToArray(), false);
        var frame = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Paint writes each buffer with a stride of the rect's width times four, so a block of
        // another size would not fit its rect.
        if (frame.PixelWidth != width || frame.PixelHeight != height)
            throw new InvalidDataException("Bloco JPEG com tamanho inesperado.");
        BitmapSource converted = frame;
        if (frame.Format != PixelFormats.Bgr32)
            converted = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        var pixels = new byte[width * height * 4];
        // For example, a 64×32 block gives 256-byte rows and an 8192-byte buffer.
        converted.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    // Returns true when a partial frame arrived without a bitmap to paint it
    // on, or after such a frame whose request was held back, and a full refresh is warranted.
    public bool Paint(Image target, Decoded decoded)
    {
        var update = decoded.Update;
        // Taken before a bitmap is created below. A non-reset update holds only changed regions,
        // so without a bitmap it is painted onto a blank surface and a refresh is asked for.
        var needsFull = (bitmap is null || refreshPending) && !update.Reset;
        // A reset of unchanged size keeps the same bitmap and its old pixels, and only this
        // update's regions overwrite them.
        if (bitmap is null
            || update.Reset
            || bitmap.PixelWidth != update.FrameWidth
            || bitmap.PixelHeight != update.FrameHeight
            || !ReferenceEquals(target.Source, bitmap))
        {
            // Reattach when the image no longer shows this bitmap.
            if (bitmap is null || bitmap.PixelWidth != update.FrameWidth || bitmap.PixelHeight != update.FrameHeight)
                bitmap = new WriteableBitmap(update.FrameWidth, update.FrameHeight, 96, 96, PixelFormats.Bgr32, null);
            target.Source = bitmap;
        }

        if (decoded.Regions.Length > 0)
        {
            // Unlock sits in finally so that a failed write, such as a rect outside the frame,
            // does not leave the bitmap locked.
            bitmap.Lock();
            try
            {
                foreach (var (rect, pixels) in decoded.Regions)
                    bitmap.WritePixels(rect, pixels, rect.Width * 4, 0);
            }
            finally
            {
                bitmap.Unlock();
            }
        }

        if (update.Cursor != cursor)
        {
            cursor = update.Cursor;
            target.Cursor = ToCursor(cursor);
        }

        frames++;
        bytes += decoded.Bytes;
        var now = Environment.TickCount64;
        // The window only closes when a frame arrives. For example, 45 frames and 921600 bytes
        // over 1500 ms show 30 qps and 600 KB/s.
        if (now - windowStart >= 1000)
        {
            var seconds = (now - windowStart) / 1000.0;
            Stats = $"{update.FrameWidth} × {update.FrameHeight} • {frames / seconds:0} qps • {bytes / 1024.0 / seconds:0} KB/s";
            frames = 0;
            bytes = 0;
            windowStart = now;
        }
        else if (Stats.Length == 0)
        {
            // Until the first window closes, only the resolution is shown.
            Stats = $"{update.FrameWidth} × {update.FrameHeight}";
        }

        // Ask for a full refresh at most once a second; one held back stays pending.
        refreshPending = needsFull;
        if (needsFull)
        {
            if (now - lastRefreshRequest >= 1000)
            {
                lastRefreshRequest = now;
                refreshPending = false;
                return true;
            }
        }
        return false;
    }

    public void Clear(Image target)
    {
        // The Image keeps its Source, but the next non-reset update will return true from Paint.
        bitmap = null;
        cursor = 0;
        Stats = "";
        target.Cursor = null;
    }

    /// <summary>
    /// Unlisted kinds, including 0 and 1, fall back to Arrow.
    /// </summary>
    private static Cursor ToCursor(byte kind) => kind switch
    {
        ScreenCursor.IBeam => Cursors.IBeam,
        ScreenCursor.Wait => Cursors.Wait,
        ScreenCursor.Cross => Cursors.Cross,
        ScreenCursor.UpArrow => Cursors.UpArrow,
        ScreenCursor.SizeNWSE => Cursors.SizeNWSE,
        ScreenCursor.SizeNESW => Cursors.SizeNESW,
        ScreenCursor.SizeWE => Cursors.SizeWE,
        ScreenCursor.SizeNS => Cursors.SizeNS,
        ScreenCursor.SizeAll => Cursors.SizeAll,
        ScreenCursor.No => Cursors.No,
        ScreenCursor.Hand => Cursors.Hand,
        ScreenCursor.AppStarting => Cursors.AppStarting,
        ScreenCursor.Help => Cursors.Help,
        _ => Cursors.Arrow,
    };

    public sealed record Decoded(
        ScreenUpdate Update,
        (Int32Rect Rect, byte[] Pixels)[] Regions,
        int Bytes);
}
