/*
 * Opens the duplication of the monitor named MonitorId (the adapter output whose device name
 * matches), with a CPU-readable staging texture of its size, and copies each new desktop image
 * into Latest. COM methods are called by their slots in the function tables.
 */
using System.Runtime.InteropServices;

namespace GalleLio.Windows;

internal sealed partial class DuplicationException
{
    public DuplicationException(string step, int hr) : base($"A captura da tela falhou em {step} (0x{hr:X8}).") { ErrorCode = hr; }
}

internal sealed partial class DesktopDuplication
{
    /// <summary>IUnknown::Release through slot 2; the field is cleared, so a second call does nothing.</summary>
    static unsafe void Release(ref nint com)
    {
        if (com == nint.Zero) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Table(com)[2])(com);
        com = nint.Zero;
    }

    unsafe void Open()
    {
        nint factory = 0, adapter = 0, output = 0, output1 = 0;
        try
        {
            var factoryId = FactoryId;
            Check(CreateDXGIFactory1(&factoryId, &factory), "fábrica DXGI");
            for (uint a = 0; output1 == nint.Zero; a++)
            {
                Release(ref adapter);
                // IDXGIFactory1::EnumAdapters1, then IDXGIAdapter::EnumOutputs and IDXGIOutput::GetDesc.
                int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Table(factory)[12])(factory, a, &adapter);
                if (hr == NotFound) throw new DuplicationException("monitor " + MonitorId, hr);
                Check(hr, "adaptador");
                for (uint o = 0; ; o++)
                {
                    Release(ref output);
                    hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Table(adapter)[7])(adapter, o, &output);
                    if (hr == NotFound) break;
                    Check(hr, "saída de vídeo");
                    OutputDesc desc;
                    Check(((delegate* unmanaged[Stdcall]<nint, OutputDesc*, int>)Table(output)[7])(output, &desc), "descrição da saída");
                    if (new string(desc.DeviceName) != MonitorId) continue;
                    var output1Id = Output1Id;
                    Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Table(output)[0])(output, &output1Id, &output1), "saída 1.1");
                    break;
                }
            }
            nint createdDevice, createdContext;
            int level;
            // An explicit adapter requires the unknown driver type (0); 7 is D3D11_SDK_VERSION.
            Check(D3D11CreateDevice(adapter, 0, 0, 0, 0, 0, 7, &createdDevice, &level, &createdContext), "dispositivo Direct3D");
            device = createdDevice; context = createdContext;
            nint created;
            // IDXGIOutput1::DuplicateOutput.
            Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Table(output1)[22])(output1, device, &created), "duplicação da tela");
            duplication = created;
            // Usage 3 is staging and 0x20000 lets the CPU read it; ID3D11Device::CreateTexture2D.
            var texture = new TextureDesc { Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1, Format = FormatBgra, SampleCount = 1, Usage = 3, CpuAccess = 0x20000 };
            Check(((delegate* unmanaged[Stdcall]<nint, TextureDesc*, nint, nint*, int>)Table(device)[5])(device, &texture, 0, &created), "textura de cópia");
            staging = created;
        }
        finally { Release(ref output1); Release(ref output); Release(ref adapter); Release(ref factory); }
    }

    /// <summary>
    /// Waits up to timeoutMs for a new desktop image and copies it into Latest; false when none
    /// came (timeout, or only the pointer moved).
    /// </summary>
    public unsafe bool Capture(int timeoutMs)
    {
        FrameInfo info;
        nint resource = 0, texture = 0;
        // IDXGIOutputDuplication::AcquireNextFrame.
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, FrameInfo*, nint*, int>)Table(duplication)[8])(duplication, (uint)timeoutMs, &info, &resource);
        if (hr == WaitTimeout) return false;
        Check(hr, "quadro da tela");
        try
        {
            if (info.LastPresentTime == 0 && HasFrame) return false;
            var textureId = Texture2DId;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Table(resource)[0])(resource, &textureId, &texture), "textura do quadro");
            // ID3D11DeviceContext::CopyResource, Map (read) and Unmap.
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Table(context)[47])(context, staging, texture);
            Mapped mapped;
            Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, Mapped*, int>)Table(context)[14])(context, staging, 0, 1, 0, &mapped), "leitura do quadro");
            try
            {
                for (int row = 0; row < Height; row++)
                    Marshal.Copy(mapped.Data + row * (nint)mapped.RowPitch, Latest, row * Width * 4, Width * 4);
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Table(context)[15])(context, staging, 0); }
            HasFrame = true;
            return true;
        }
        finally
        {
            Release(ref texture);
            Release(ref resource);
            ((delegate* unmanaged[Stdcall]<nint, int>)Table(duplication)[14])(duplication);
        }
    }
}
