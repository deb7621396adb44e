/*
 * This computer's devices for the Core's desktop session, used by the installed access's worker.
 * WindowsScreen captures the primary monitor through DesktopDuplication and encodes JPEG with
 * WPF's encoder; it follows the input desktop and binds the monitor with DesktopSurface, so input
 * aimed at an old desktop is refused. WindowsInput injects pointer and key packets with SendInput.
 * WindowsAudio reads the speakers through NAudio's WASAPI loopback capture as 16-bit mono.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleLio.Core;
using NAudio.Wave;
using Forms = System.Windows.Forms;

namespace GalleLio.Windows;

/// <summary>Keeps the calling thread on the desktop that receives input (Default, Winlogon…).</summary>
internal static class InputDesktop
{
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint OpenDesktopW(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(nint handle, int index, StringBuilder value, uint size, out uint required);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint handle);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint handle);

    /// <summary>One handle per desktop name, kept for the process's life: threads may still use it.</summary>
    private static readonly ConcurrentDictionary<string, nint> Desktops = new();

    /// <summary>Moves the calling thread to the input desktop and returns its name.</summary>
    public static string Attach()
    {
        nint input = OpenInputDesktop(0, false, 0x10000000);
        if (input == nint.Zero) throw new DesktopInputException("A área de trabalho do Windows está indisponível.");
        var name = new StringBuilder(256);
        try { if (!GetUserObjectInformationW(input, 2, name, 512, out _)) throw new DesktopInputException("A área de trabalho do Windows está indisponível."); }
        finally { CloseDesktop(input); }
        var handle = Desktops.GetOrAdd(name.ToString(), desktop => OpenDesktopW(desktop, 0, false, 0x10000000));
        SetThreadDesktop(handle);
        return name.ToString();
    }
}

internal sealed class WindowsScreen : IScreenSource, IDisposable
{
    private DesktopDuplication? duplication;
    public DesktopSurface Surface { get; } = new();
    public DesktopMonitor Monitor { get; private set; } = new("", "", 0, 0, 1, 1, true);

    public ScreenFrame CaptureFrame(byte[] reuse)
    {
        // A desktop switch (sign-in, lock, UAC) starts a new epoch and needs a new duplication.
        if (Surface.Enter(InputDesktop.Attach())) { duplication?.Dispose(); duplication = null; }
        var screen = Forms.Screen.PrimaryScreen ?? throw new IOException("Nenhum monitor disponível.");
        Monitor = new DesktopMonitor(screen.DeviceName, screen.DeviceName, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height, true);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (duplication is { } current && (current.MonitorId != Monitor.Id || current.Width != Monitor.Width || current.Height != Monitor.Height)) { current.Dispose(); duplication = null; }
                duplication ??= DesktopDuplication.Create(Monitor.Id, Monitor.Width, Monitor.Height);
                // Waiting for a change paces the loop; an unchanged screen gives the last frame again.
                if (duplication.Capture(100) || duplication.HasFrame) break;
            }
            catch (DuplicationException) when (attempt < 20)
            {
                // Lost access (mode change, secure desktop): open again.
                duplication?.Dispose();
                duplication = null;
                Thread.Sleep(100);
            }
        }
        var pixels = reuse.Length == duplication.Latest.Length ? reuse : new byte[duplication.Latest.Length];
        Buffer.BlockCopy(duplication.Latest, 0, pixels, 0, pixels.Length);
        return new ScreenFrame(pixels, Monitor.Width, Monitor.Height, Monitor.Width, Monitor.Height, Surface.Bind(Monitor.Id), CurrentCursor(), 70);
    }

    [StructLayout(LayoutKind.Sequential)] private struct CursorInfo { public int Size, Flags; public nint Handle; public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern nint LoadCursorW(nint instance, nint name);

    /// <summary>The standard cursors' shared handles (IDC_ARROW…IDC_HELP), each with its ScreenCursor code.</summary>
    private static readonly (nint Handle, byte Code)[] StandardCursors = new (int Id, byte Code)[]
    {
        (32512, ScreenCursor.Arrow), (32513, ScreenCursor.IBeam), (32514, ScreenCursor.Wait), (32515, ScreenCursor.Cross),
        (32516, ScreenCursor.UpArrow), (32642, ScreenCursor.SizeNWSE), (32643, ScreenCursor.SizeNESW), (32644, ScreenCursor.SizeWE),
        (32645, ScreenCursor.SizeNS), (32646, ScreenCursor.SizeAll), (32648, ScreenCursor.No), (32649, ScreenCursor.Hand),
        (32650, ScreenCursor.AppStarting), (32651, ScreenCursor.Help),
    }.Select(cursor => (LoadCursorW(0, cursor.Id), cursor.Code)).ToArray();

    /// <summary>The shape of the cursor on the input desktop; one that is no standard cursor shows as the arrow.</summary>
    private static byte CurrentCursor()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || info.Handle == 0) return ScreenCursor.Arrow;
        foreach (var (handle, code) in StandardCursors) if (handle == info.Handle) return code;
        return ScreenCursor.Arrow;
    }

    public byte[] EncodeJpeg(byte[] bgra, int width, int height, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bgra, width * 4)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    public void Dispose() => duplication?.Dispose();
}

internal sealed class WindowsInput(WindowsScreen screen)
{
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public InputUnion Data; }
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    private const uint Move = 0x0001, Absolute = 0x8000, VirtualDesk = 0x4000, Wheel = 0x0800, KeyUp = 0x0002;

    public Task SendAsync(Packet packet)
    {
        InputDesktop.Attach();
        var monitor = screen.Monitor;
        // Pointer packets aimed at another desktop or monitor binding are dropped.
        if (packet.Kind != "input_key" && !screen.Surface.Accept(packet.Id, monitor.Id)) return Task.CompletedTask;
        Input input;
        if (packet.Kind == "input_key")
            input = new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Key = (ushort)packet.Code, Flags = packet.Pressed ? 0 : KeyUp } } };
        else if (packet.Kind == "input_wheel")
            input = new Input { Data = new InputUnion { Mouse = new MouseInput { Data = unchecked((uint)packet.Code), Flags = Wheel } } };
        else
        {
            var desktop = Forms.SystemInformation.VirtualScreen;
            var (x, y) = MonitorCoordinates.Map(monitor, desktop.Left, desktop.Top, desktop.Width, desktop.Height, packet.X, packet.Y);
            // Down flags 0x2, 0x8, 0x20 for left, right and middle; up is the next bit.
            uint button = packet.Kind != "input_button" ? 0 : packet.Code switch { 1 => 0x0002u, 2 => 0x0008u, 3 => 0x0020u, _ => throw new InvalidDataException("Botão inválido.") };
            if (button != 0 && !packet.Pressed) button <<= 1;
            input = new Input { Data = new InputUnion { Mouse = new MouseInput { X = x, Y = y, Flags = Move | Absolute | VirtualDesk | button } } };
        }
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1)
            throw new DesktopInputException("O Windows recusou a entrada neste momento.");
        return Task.CompletedTask;
    }
}

internal sealed class WindowsAudio : IAudioSource
{
    private readonly WasapiLoopbackCapture capture = new();
    private readonly ConcurrentQueue<short[]> pending = new();
    private readonly SemaphoreSlim available = new(0);
    private short[]? partial;
    private int offset;

    public int SampleRate => capture.WaveFormat.SampleRate;

    private WindowsAudio()
    {
        capture.DataAvailable += (_, e) =>
        {
            var format = capture.WaveFormat;
            int width = format.BitsPerSample / 8, frames = e.BytesRecorded / (width * format.Channels);
            var samples = new short[frames];
            for (int frame = 0; frame < frames; frame++)
            {
                // Channels are averaged into one; the shared mix format is 32-bit float, 16-bit is read as is.
                double sum = 0;
                for (int channel = 0; channel < format.Channels; channel++)
                {
                    int at = (frame * format.Channels + channel) * width;
                    sum += width == 4 ? BitConverter.ToSingle(e.Buffer, at) * 32767 : BitConverter.ToInt16(e.Buffer, at);
                }
                samples[frame] = (short)Math.Clamp(sum / format.Channels, short.MinValue, short.MaxValue);
            }
            if (frames == 0) return;
            pending.Enqueue(samples);
            available.Release();
        };
        capture.StartRecording();
    }

    /// <summary>Null where the computer has no sound output to capture.</summary>
    public static WindowsAudio? TryOpen()
    {
        try { return new WindowsAudio(); }
        catch (COMException error) { DiagnosticLog.Error("Som do computador indisponível", error); return null; }
    }

    public int Read(short[] buffer, int timeoutMs)
    {
        if (partial is null)
        {
            if (!available.Wait(timeoutMs) || !pending.TryDequeue(out partial)) return 0;
            offset = 0;
        }
        int count = Math.Min(buffer.Length, partial.Length - offset);
        Array.Copy(partial, offset, buffer, 0, count);
        offset += count;
        if (offset == partial.Length) partial = null;
        return count;
    }

    public void Dispose() { capture.StopRecording(); capture.Dispose(); available.Dispose(); }
}
