/*
 * Holds the Direct3D 11 and DXGI objects that duplicate one monitor's desktop, plus a buffer for
 * its latest frame. Create is the only way to build one: it allocates the buffer and opens the
 * device chain. If opening fails, Create disposes whatever was acquired and rethrows. COM objects
 * are kept as raw pointers and called through their function tables via Table, and Check turns
 * failed HRESULTs into DuplicationException.
 */
using System.Runtime.InteropServices;

namespace GalleLio.Windows;

internal sealed partial class DuplicationException : Exception { public int ErrorCode { get; } }

internal sealed partial class DesktopDuplication : IDisposable
{
    const int NotFound = unchecked((int)0x887A0002), WaitTimeout = unchecked((int)0x887A0027);
    const uint FormatBgra = 87;
    nint device, context, duplication, staging;
    static readonly Guid FactoryId = new("770aae78-f26f-4dba-a829-253c83d1b387"), Output1Id = new("00cddea8-939b-4b83-a340-a685226666cc"), Texture2DId = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [StructLayout(LayoutKind.Sequential)]
    struct DuplDesc { public uint Width, Height, RefreshNum, RefreshDen, Format, Scanline, Scaling; public int Rotation, InSystemMemory; }
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    struct FrameInfo { public long LastPresentTime, LastMouseUpdateTime; public uint AccumulatedFrames; }
    struct Mapped { public nint Data; public uint RowPitch, DepthPitch; }
    unsafe struct OutputDesc { public fixed char DeviceName[32]; public int Left, Top, Right, Bottom, Attached, Rotation; public nint Monitor; }
    struct TextureDesc { public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccess, Misc; }

    [DllImport("dxgi.dll")] static extern unsafe int CreateDXGIFactory1(Guid* riid, nint* factory);
    [DllImport("d3d11.dll")] static extern unsafe int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint levels, uint count, uint sdk, nint* device, int* level, nint* context);

    /// <summary>
    /// A COM object's first field points to its function table; indexing the returned pointer gives
    /// the method addresses.
    /// </summary>
    static unsafe nint* Table(nint com) => (nint*)*(nint*)com;
    /// <summary>
    /// Negative HRESULTs are failures, while zero and positive success codes pass.
    /// </summary>
    static void Check(int hr, string step) { if (hr < 0) throw new DuplicationException(step, hr); }

    public string MonitorId { get; }
    public int Width { get; }
    public int Height { get; }
    public bool HasFrame { get; private set; }
    public byte[] Latest { get; }

    DesktopDuplication(string monitorId, int width, int height)
    {
        MonitorId = monitorId; Width = width; Height = height;
        // Four bytes per pixel, so 1920 × 1080 needs 8,294,400 bytes. The array is not zeroed, so
        // its contents mean nothing until a frame has been copied in.
        Latest = GC.AllocateUninitializedArray<byte>(width * height * 4);
    }

    public static DesktopDuplication Create(string monitorId, int width, int height)
    {
        var value = new DesktopDuplication(monitorId, width, height);
        // Any failure in Open releases the partly built object before the exception propagates.
        try { value.Open(); return value; }
        catch { value.Dispose(); throw; }
    }

    public void Dispose()
    {
        Release(ref staging); Release(ref duplication); Release(ref context); Release(ref device);
    }
}
