/*
 * Stand-in for Vortice.DXGI. There is one adapter, the CPU renderer of this stand-in, which names
 * itself as such. The swap chain keeps real back-buffer textures and on Present draws the back
 * buffer into the window whose handle it was given.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

public enum Format { Unknown = 0, R8G8B8A8_UNorm = 28 }
[Flags] public enum AdapterFlags : uint { None = 0, Remote = 1, Software = 2 }
[Flags] public enum Usage : uint { None = 0, ShaderInput = 0x10, RenderTargetOutput = 0x20 }
public enum Scaling { Stretch, None, AspectRatioStretch }
public enum SwapEffect { Discard = 0, Sequential = 1, FlipSequential = 3, FlipDiscard = 4 }
public enum AlphaMode { Unspecified, Premultiplied, Straight, Ignore }
[Flags] public enum WindowAssociationFlags { None = 0, IgnoreAll = 1, IgnoreAltEnter = 2, IgnorePrintScreen = 4 }
[Flags] public enum SwapChainFlags { None = 0 }
[Flags] public enum PresentFlags { None = 0 }

public struct SampleDescription
{
    public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
    public uint Count { get; set; }
    public uint Quality { get; set; }
    public static SampleDescription Default => new(1, 0);
}

public struct SwapChainDescription1
{
    public uint Width { get; set; }
    public uint Height { get; set; }
    public Format Format { get; set; }
    public uint BufferCount { get; set; }
    public Usage BufferUsage { get; set; }
    public SampleDescription SampleDescription { get; set; }
    public Scaling Scaling { get; set; }
    public SwapEffect SwapEffect { get; set; }
    public AlphaMode AlphaMode { get; set; }
}

public struct SwapChainFullscreenDescription { public bool Windowed { get; set; } }

public struct AdapterDescription1
{
    public string Description { get; set; }
    public uint VendorId { get; set; }
    public uint DeviceId { get; set; }
    public nuint DedicatedVideoMemory { get; set; }
    public nuint SharedSystemMemory { get; set; }
    public AdapterFlags Flags { get; set; }
}

public static class DXGI
{
    public static T CreateDXGIFactory1<T>() where T : ComObject => new IDXGIFactory2().QueryInterface<T>();
}

public class IDXGIAdapter : ComObject { }

public sealed class IDXGIAdapter1 : IDXGIAdapter
{
    internal static readonly IDXGIAdapter1 StandIn = new();

    /// <summary>Its textures live in process memory, so it has no dedicated memory and, like an
    /// integrated adapter, may share half of the physical memory.</summary>
    public AdapterDescription1 Description1 => new()
    {
        Description = "RenreTra Direct3D 11 stand-in (CPU renderer, not a GPU)",
        SharedSystemMemory = (nuint)(RenreTra.Stubs.LinuxHost.MemInfo().TryGetValue("MemTotal", out var total) ? total / 2 : 0)
    };
}

public sealed class IDXGIDevice : ComObject
{
    public IDXGIAdapter GetAdapter() => IDXGIAdapter1.StandIn;
}

public class IDXGIFactory1 : ComObject
{
    public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
    {
        adapter = index == 0 ? IDXGIAdapter1.StandIn : null!;
        return index == 0 ? Result.Ok : new Result(unchecked((int)0x887A0002)); // DXGI_ERROR_NOT_FOUND
    }
}

public sealed class IDXGIFactory2 : IDXGIFactory1
{
    public IDXGISwapChain1 CreateSwapChainForHwnd(ComObject device, nint hwnd, SwapChainDescription1 description, SwapChainFullscreenDescription? fullscreen = null)
        => new(hwnd, description.Width, description.Height);

    public Result MakeWindowAssociation(nint hwnd, WindowAssociationFlags flags) => Result.Ok;
}

public sealed class IDXGISwapChain1 : ComObject
{
    private readonly nint hwnd;
    private ID3D11Texture2D buffer;
    private int drawing;

    internal IDXGISwapChain1(nint hwnd, uint width, uint height)
    {
        this.hwnd = hwnd;
        buffer = new ID3D11Texture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, width, height, 1, 1, BindFlags.RenderTarget));
    }

    public T GetBuffer<T>(uint index) where T : ComObject => buffer.AddRef().QueryInterface<T>();

    public Result ResizeBuffers(uint count, uint width, uint height, Format format, SwapChainFlags flags)
    {
        buffer.Release();
        buffer = new ID3D11Texture2D(new Texture2DDescription(format, width, height, 1, 1, BindFlags.RenderTarget));
        return Result.Ok;
    }

    /// <summary>Draws the back buffer into the window, stretched, on the window's own thread. A frame
    /// that arrives while the previous one is still being drawn is not drawn; a window that is gone
    /// draws nothing.</summary>
    public Result Present(uint syncInterval, PresentFlags flags)
    {
        var control = System.Windows.Forms.Control.FromHandle(hwnd);
        if (control == null || control.IsDisposed || !control.IsHandleCreated || Interlocked.Exchange(ref drawing, 1) == 1) return Result.Ok;
        var image = buffer.ToBitmap();
        try
        {
            control.BeginInvoke(new Action(() =>
            {
                try { if (!control.IsDisposed && control.Visible) { using var graphics = control.CreateGraphics(); graphics.DrawImage(image, control.ClientRectangle); } }
                finally { image.Dispose(); Volatile.Write(ref drawing, 0); }
            }));
        }
        catch (Exception) when (control.IsDisposed || !control.IsHandleCreated) { image.Dispose(); Volatile.Write(ref drawing, 0); }
        return Result.Ok;
    }

    public override void Dispose() => buffer.Release();
}
