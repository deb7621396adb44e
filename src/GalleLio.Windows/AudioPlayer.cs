/*
 * Plays mono 16-bit PCM packets through waveOut, using a fixed set of 24 native buffers. Play is
 * the only entry point and runs under one lock. It reopens the device when the sample rate
 * changes, frees finished buffers and drops packets that would push the queue past about 300 ms.
 * It also holds the first packet until a second arrives, then copies each packet into a free slot
 * and submits it. Dispose closes the device before freeing the native memory.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace GalleLio.Windows;

public sealed class AudioPlayer : IDisposable
{
    /// <summary>
    /// Slots caps how many packets can be submitted at once, and SlotSamples is the largest packet
    /// Play accepts, since each slot's buffer holds exactly that many samples.
    /// </summary>
    const int Slots = 24, SlotSamples = 4096, MaxQueuedMs = 300;
    const int PrebufferPackets = 2;
    nint handle;
    int rate;
    readonly object gate = new();
    /// <summary>
    /// busy[i] is true from a successful waveOutWrite until Recycle or Close unprepares slot i; it
    /// is only touched under gate.
    /// </summary>
    readonly bool[] busy = new bool[Slots];
    readonly unsafe WaveHeader* headers;
    /// <summary>
    /// One block of Slots × SlotSamples shorts, where slot i starts at memory + i × SlotSamples.
    /// Native memory does not move, so pointers handed to the driver stay valid while it plays
    /// them.
    /// </summary>
    readonly unsafe short* memory;
    readonly Queue<short[]> waiting = new();
    bool disposed;

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormat { public ushort Tag, Channels; public int Rate; public int BytesPerSecond; public ushort Align, Bits, Extra; }
    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader { public nint Data; public uint Length, Recorded; public nint User; public uint Flags, Loops; public nint Next; public nint Reserved; }

    [DllImport("winmm.dll")] static extern int waveOutOpen(out nint handle, uint device, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] static extern unsafe int waveOutPrepareHeader(nint handle, WaveHeader* header, uint size);
    [DllImport("winmm.dll")] static extern unsafe int waveOutUnprepareHeader(nint handle, WaveHeader* header, uint size);
    [DllImport("winmm.dll")] static extern unsafe int waveOutWrite(nint handle, WaveHeader* header, uint size);
    [DllImport("winmm.dll")] static extern int waveOutReset(nint handle);
    [DllImport("winmm.dll")] static extern int waveOutClose(nint handle);
    [DllImport("winmm.dll")] static extern int waveOutSetVolume(nint handle, uint volume);

    public bool Muted { get; set; }

    public unsafe AudioPlayer()
    {
        headers = (WaveHeader*)NativeMemory.AllocZeroed((nuint)(Slots * sizeof(WaveHeader)));
        memory = (short*)NativeMemory.AllocZeroed((nuint)(Slots * SlotSamples * sizeof(short)));
    }

    public void Play(short[] samples, int sampleRate)
    {
        // Empty packets and packets larger than one slot are dropped without error.
        if (samples.Length == 0 || samples.Length > SlotSamples) return;
        lock (gate)
        {
            if (disposed) return;
            // A new sample rate reopens the device, which discards everything queued at the old
            // rate.
            if (handle == nint.Zero || sampleRate != rate) Open(sampleRate);
            var active = Recycle();
            // Estimates queued time as if every active slot held a packet of this size. At 48000
            // Hz with 4096-sample packets, 3 active slots give 256 ms and the packet is queued,
            // while 4 give 341 ms and it is dropped.
            if ((long)active * 1000 * samples.Length / rate > MaxQueuedMs) return;
            // Muted packets are dropped only after Recycle, so finished slots are still reclaimed
            // while muted.
            if (Muted) return;
            // With nothing playing, the first packet waits (0 + 1 < 2). The next one flushes it
            // and is written behind it, so playback starts with two buffers queued.
            if (active == 0 && waiting.Count + 1 < PrebufferPackets) { waiting.Enqueue(samples); return; }
            while (waiting.TryDequeue(out var item)) Write(item);
            Write(samples);
        }
    }

    void Open(int sampleRate)
    {
        Close();
        var format = new WaveFormat { Tag = 1, Channels = 1, Rate = sampleRate, Bits = 16, Align = 2, BytesPerSecond = sampleRate * 2 };
        var result = waveOutOpen(out handle, 0xffffffff, ref format, 0, 0, 0);
        // On failure the handle is cleared and rate is left unchanged, so the next Play tries to
        // open again.
        if (result != 0) { handle = 0; throw new IOException($"Este PC não conseguiu abrir a saída de som (erro {result})."); }
        rate = sampleRate;
    }

    unsafe int Recycle()
    {
        var active = 0;
        for (var i = 0; i < Slots; i++)
        {
            if (!busy[i]) continue;
            // Slots whose header has flag bit 1 set are unprepared and freed; the rest are counted
            // as still playing.
            if ((headers[i].Flags & 1) != 0)
            {
                waveOutUnprepareHeader(handle, &headers[i], (uint)sizeof(WaveHeader));
                busy[i] = false;
            }
            else active++;
        }
        return active;
    }

    unsafe void Write(short[] samples)
    {
        // When every slot is busy, the packet is silently dropped.
        var index = Array.IndexOf(busy, false);
        if (index < 0) return;
        var target = memory + index * SlotSamples;
        samples.AsSpan().CopyTo(new Span<short>(target, SlotSamples));
        // A fresh header also clears Flags, so a slot's old completion bit cannot make Recycle
        // free it early.
        headers[index] = new WaveHeader { Data = (nint)target, Length = (uint)(samples.Length * sizeof(short)) };
        if (waveOutPrepareHeader(handle, &headers[index], (uint)sizeof(WaveHeader)) != 0) return;
        if (waveOutWrite(handle, &headers[index], (uint)sizeof(WaveHeader)) != 0)
        {
            waveOutUnprepareHeader(handle, &headers[index], (uint)sizeof(WaveHeader));
            return;
        }
        // busy is set only after both prepare and write succeed, so a failed slot stays free for
        // reuse.
        busy[index] = true;
    }

    unsafe void Close()
    {
        waiting.Clear();
        if (handle == nint.Zero) return;
        // Reset stops playback and returns all queued buffers, so every busy header can be
        // unprepared before the device is closed.
        waveOutReset(handle);
        for (var i = 0; i < Slots; i++) if (busy[i]) { waveOutUnprepareHeader(handle, &headers[i], (uint)sizeof(WaveHeader)); busy[i] = false; }
        waveOutClose(handle);
        handle = 0;
    }

    public unsafe void Dispose()
    {
        lock (gate)
        {
            // Runs once. Together with the disposed check in Play, the lock keeps Play from
            // writing into the native blocks after they are freed.
            if (disposed) return;
            disposed = true;
            Close();
            NativeMemory.Free(headers);
            NativeMemory.Free(memory);
        }
    }
}
