/*
 * Stand-in for a monitor: draws changing BGRA frames (a gradient with a square that moves each
 * frame) at about 30 per second, and encodes JPEG through JpegLibrary.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using GalleLio.Core;
using JpegLibrary;

namespace GalleLio.Stubs;

public sealed class GeneratedScreen(int width = 320, int height = 200) : IScreenSource
{
    private int frame;

    public ScreenFrame CaptureFrame(byte[] reuse)
    {
        Thread.Sleep(33);
        var pixels = reuse.Length == width * height * 4 ? reuse : new byte[width * height * 4];
        int square = frame++ * 8 % Math.Max(1, width - 32);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                bool inside = x >= square && x < square + 32 && y >= 16 && y < 48;
                pixels[o] = (byte)(inside ? 255 : x * 255 / width);
                pixels[o + 1] = (byte)(inside ? 255 : y * 255 / height);
                pixels[o + 2] = (byte)(inside ? 255 : 96);
                pixels[o + 3] = 255;
            }
        return new ScreenFrame(pixels, width, height, width, height, "stub", ScreenCursor.Arrow, 70);
    }

    public byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality)
    {
        var encoder = new JpegEncoder();
        encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetLuminanceTable(JpegElementPrecision.Precision8Bit, 0), quality));
        encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetChrominanceTable(JpegElementPrecision.Precision8Bit, 1), quality));
        encoder.SetHuffmanTable(true, 0, JpegStandardHuffmanEncodingTable.GetLuminanceDCTable());
        encoder.SetHuffmanTable(false, 0, JpegStandardHuffmanEncodingTable.GetLuminanceACTable());
        encoder.SetHuffmanTable(true, 1, JpegStandardHuffmanEncodingTable.GetChrominanceDCTable());
        encoder.SetHuffmanTable(false, 1, JpegStandardHuffmanEncodingTable.GetChrominanceACTable());
        encoder.AddComponent(0, 0, 0, 0, 1, 1);
        encoder.AddComponent(1, 1, 1, 1, 1, 1);
        encoder.AddComponent(2, 1, 1, 1, 1, 1);
        encoder.SetInputReader(new BgraReader(bgra, width, height));
        var output = new ArrayBufferWriter<byte>();
        encoder.SetOutput(output);
        encoder.Encode();
        return output.WrittenSpan.ToArray();
    }

    /// <summary>Feeds 8x8 blocks of Y, Cb or Cr computed from BGRA, repeating the edge pixels.</summary>
    private sealed class BgraReader(byte[] bgra, int width, int height) : JpegBlockInputReader
    {
        public override int Width => width;
        public override int Height => height;

        public override void ReadBlock(ref short blockRef, int componentIndex, int x, int y)
        {
            for (int row = 0; row < 8; row++)
                for (int col = 0; col < 8; col++)
                {
                    int o = (Math.Min(y + row, height - 1) * width + Math.Min(x + col, width - 1)) * 4;
                    double b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
                    double value = componentIndex switch
                    {
                        0 => 0.299 * r + 0.587 * g + 0.114 * b,
                        1 => 128 - 0.168736 * r - 0.331264 * g + 0.5 * b,
                        _ => 128 + 0.5 * r - 0.418688 * g - 0.081312 * b,
                    };
                    Unsafe.Add(ref blockRef, row * 8 + col) = (short)Math.Clamp((int)Math.Round(value), 0, 255);
                }
        }
    }
}
