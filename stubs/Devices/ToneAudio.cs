/*
 * Stand-in for the computer's sound output: a 440 Hz tone at 16 kHz, read in real time.
 */
using GalleLio.Core;

namespace GalleLio.Stubs;

public sealed class ToneAudio : IAudioSource
{
    private long position;
    public int SampleRate => 16000;

    public int Read(short[] buffer, int timeoutMs)
    {
        int count = Math.Min(buffer.Length, SampleRate * Math.Max(1, timeoutMs) / 1000);
        Thread.Sleep(count * 1000 / SampleRate);
        for (int i = 0; i < count; i++, position++)
            buffer[i] = (short)(Math.Sin(2 * Math.PI * 440 * position / SampleRate) * 8000);
        return count;
    }

    public void Dispose() { }
}
