/*
 * Stand-in for Vortice.Direct3D11 and Vortice.D3DCompiler: a device and an immediate context that
 * execute on the CPU. Textures are real memory; Draw shades every pixel of the bound render target
 * from what the code bound (its size, the 16-byte constants time/aspect/width/height, a texture in
 * slot 0) through Rasterizer; timestamp queries read the real clock around the commands; Map hands
 * out the texture's actual pixels. It is no renderer of HLSL and no graphics device.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

[Flags] public enum DeviceCreationFlags { None = 0 }
[Flags] public enum BindFlags : uint { None = 0, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 0x20 }
public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
[Flags] public enum CpuAccessFlags : uint { None = 0, Write = 0x10000, Read = 0x20000 }
public enum MapMode { Read = 1, Write = 2, ReadWrite = 3 }
public enum QueryType { Event = 0, Occlusion = 1, Timestamp = 2, TimestampDisjoint = 3 }

public struct Texture2DDescription
{
    public Texture2DDescription(Format format, uint width, uint height, uint arraySize = 1, uint mipLevels = 0, BindFlags bindFlags = BindFlags.ShaderResource, ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None)
    {
        Format = format; Width = width; Height = height; ArraySize = arraySize; MipLevels = mipLevels; BindFlags = bindFlags; Usage = usage; CPUAccessFlags = cpuAccessFlags;
    }
    public Format Format { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
    public uint ArraySize { get; set; }
    public uint MipLevels { get; set; }
    public BindFlags BindFlags { get; set; }
    public ResourceUsage Usage { get; set; }
    public CpuAccessFlags CPUAccessFlags { get; set; }
}

public struct QueryDescription
{
    public QueryDescription(QueryType queryType) => QueryType = queryType;
    public QueryType QueryType { get; set; }
}

public struct QueryDataTimestampDisjoint
{
    public ulong Frequency;
    public bool Disjoint;
}

public struct MappedSubresource
{
    public IntPtr DataPointer;
    public uint RowPitch;
    public uint DepthPitch;
}

public static class D3D11
{
    /// <summary>
    /// Adapter, driver type, flags and requested levels are ignored, and this stub always succeeds
    /// at 11_0; the real D3D11CreateDevice takes the first supported level from the array and can
    /// fail.
    /// </summary>
    public static Result D3D11CreateDevice(IntPtr adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[] featureLevels, out ID3D11Device? device, out FeatureLevel featureLevel, out ID3D11DeviceContext? immediateContext)
    {
        featureLevel = FeatureLevel.Level_11_0;
        device = new ID3D11Device();
        immediateContext = new ID3D11DeviceContext();
        return Result.Ok;
    }
}

public abstract class ID3D11Resource : ComObject { }

public sealed class ID3D11Buffer : ID3D11Resource
{
    internal ID3D11Buffer(uint size) => Data = new byte[size];
    internal byte[] Data { get; }
}

/// <summary>RGBA8 pixels in unmanaged memory, freed when the last reference is released.</summary>
public sealed class ID3D11Texture2D : ID3D11Resource
{
    private int references = 1;
    internal ID3D11Texture2D(Texture2DDescription description)
    {
        Description = description;
        // Four bytes per pixel regardless of format, array size or mip count, unlike Direct3D,
        // which sizes textures by all of these.
        Bytes = (long)description.Width * description.Height * 4;
        Pixels = Marshal.AllocHGlobal((IntPtr)Bytes);
        unsafe { new Span<byte>((void*)Pixels, checked((int)Bytes)).Clear(); }
    }
    public Texture2DDescription Description { get; }
    internal IntPtr Pixels { get; private set; }
    internal long Bytes { get; }
    internal int Width => (int)Description.Width;
    internal int Height => (int)Description.Height;
    internal ID3D11Texture2D AddRef() { Interlocked.Increment(ref references); return this; }
    internal void Release() { if (Interlocked.Decrement(ref references) == 0) { Marshal.FreeHGlobal(Pixels); Pixels = IntPtr.Zero; } }
    public override void Dispose() => Release();

    /// <summary>The pixels as an opaque bitmap (RGBA to the bitmap's BGRA).</summary>
    internal unsafe Bitmap ToBitmap()
    {
        var image = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = image.LockBits(new Rectangle(0, 0, Width, Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
        try
        {
            for (int y = 0; y < Height; y++)
            {
                byte* source = (byte*)Pixels + (long)y * Width * 4, target = (byte*)data.Scan0 + (long)y * data.Stride;
                for (int x = 0; x < Width * 4; x += 4) { target[x] = source[x + 2]; target[x + 1] = source[x + 1]; target[x + 2] = source[x]; target[x + 3] = 255; }
            }
        }
        finally { image.UnlockBits(data); }
        return image;
    }
}

public sealed class ID3D11RenderTargetView : ComObject
{
    internal ID3D11RenderTargetView(ID3D11Texture2D texture) => Texture = texture;
    internal ID3D11Texture2D Texture { get; }
}

public sealed class ID3D11ShaderResourceView : ComObject
{
    internal ID3D11ShaderResourceView(ID3D11Texture2D texture) => Texture = texture;
    internal ID3D11Texture2D Texture { get; }
}

public sealed class ID3D11ClassLinkage : ComObject { }
public sealed class ID3D11VertexShader : ComObject { }
public sealed class ID3D11PixelShader : ComObject { }

public sealed class ID3D11Query : ComObject
{
    internal ID3D11Query(QueryType type) => Type = type;
    internal QueryType Type { get; }
    internal long Timestamp { get; set; }
    internal bool Ended { get; set; }
}

public sealed class ID3D11Device : ComObject
{
    private readonly IDXGIDevice dxgi = new();
    protected override object? Query(Type type) => type == typeof(IDXGIDevice) ? dxgi : null;
    /// <summary>
    /// Bytecode goes unchecked in this stub; Direct3D rejects bytes that are not a compiled shader.
    /// </summary>
    public ID3D11VertexShader CreateVertexShader(ReadOnlySpan<byte> shaderBytecode, ID3D11ClassLinkage? classLinkage) => new();
    public ID3D11PixelShader CreatePixelShader(ReadOnlySpan<byte> shaderBytecode, ID3D11ClassLinkage? classLinkage) => new();
    /// <summary>
    /// Bind flags and usage are ignored and any size is accepted; Direct3D needs constant buffers
    /// sized in multiples of 16.
    /// </summary>
    public ID3D11Buffer CreateBuffer(uint sizeInBytes, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags accessFlags = CpuAccessFlags.None) => new(sizeInBytes);
    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);
    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new((ID3D11Texture2D)resource);
    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource) => new((ID3D11Texture2D)resource);
    public ID3D11Query CreateQuery(QueryDescription description) => new(description.QueryType);
}

public sealed class ID3D11DeviceContext : ComObject
{
    private ID3D11PixelShader? pixelShader;
    private ID3D11Buffer? constants;
    private ID3D11Texture2D? target, shaderTexture;
    private PrimitiveTopology topology;

    public void VSSetShader(ID3D11VertexShader? shader) { }
    public void PSSetShader(ID3D11PixelShader? shader) => pixelShader = shader;
    public void PSSetConstantBuffer(uint slot, ID3D11Buffer? buffer) { if (slot == 0) constants = buffer; }
    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? view) { if (slot == 0) shaderTexture = view?.Texture; }
    public void IASetPrimitiveTopology(PrimitiveTopology value) => topology = value;
    public void OMSetRenderTargets(ID3D11RenderTargetView? view) => target = view?.Texture;
    /// <summary>
    /// The viewport is ignored here, so Draw always covers the whole target.
    /// </summary>
    public void RSSetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1) { }

    public unsafe void UpdateSubresource<T>(ref T value, ID3D11Resource resource) where T : unmanaged
    {
        fixed (T* source = &value) Write(new ReadOnlySpan<byte>(source, sizeof(T)), resource);
    }

    public unsafe void UpdateSubresource<T>(T[] data, ID3D11Resource resource) where T : unmanaged
    {
        fixed (T* source = data) Write(new ReadOnlySpan<byte>(source, data.Length * sizeof(T)), resource);
    }

    private static unsafe void Write(ReadOnlySpan<byte> data, ID3D11Resource resource)
    {
        if (resource is ID3D11Buffer buffer) data.Slice(0, Math.Min(data.Length, buffer.Data.Length)).CopyTo(buffer.Data);
        else if (resource is ID3D11Texture2D texture) data.Slice(0, (int)Math.Min(data.Length, texture.Bytes)).CopyTo(new Span<byte>((void*)texture.Pixels, (int)texture.Bytes));
    }

    public unsafe void ClearRenderTargetView(ID3D11RenderTargetView view, Color4 color)
    {
        byte Channel(float value) => (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
        uint pixel = Channel(color.R) | (uint)Channel(color.G) << 8 | (uint)Channel(color.B) << 16 | (uint)Channel(color.A) << 24;
        new Span<uint>((void*)view.Texture.Pixels, (int)(view.Texture.Bytes / 4)).Fill(pixel);
    }

    /// <summary>
    /// Timestamps read the CPU clock at the call and are ready at once, never disjoint; Direct3D
    /// stamps when the GPU reaches the query.
    /// </summary>
    public void Begin(ID3D11Query query) { query.Ended = false; query.Timestamp = Stopwatch.GetTimestamp(); }
    public void End(ID3D11Query query) { query.Timestamp = Stopwatch.GetTimestamp(); query.Ended = true; }
    public bool IsDataAvailable(ID3D11Query query) => query.Ended;

    public T GetData<T>(ID3D11Query query) where T : unmanaged
    {
        if (typeof(T) == typeof(QueryDataTimestampDisjoint)) return (T)(object)new QueryDataTimestampDisjoint { Frequency = (ulong)Stopwatch.Frequency, Disjoint = false };
        return (T)(object)(ulong)query.Timestamp;
    }

    /// <summary>Three vertices of a triangle list cover the render target, as the full-screen
    /// triangle of the shaders does; each pixel is shaded from the bound constants and texture.</summary>
    public void Draw(uint vertexCount, uint startVertexLocation)
    {
        // Start vertex and any vertices past three are ignored; the whole target is shaded from
        // the first 12 bytes of the slot-0 constants.
        if (topology != PrimitiveTopology.TriangleList || vertexCount < 3 || pixelShader == null || target == null) return;
        var c = constants?.Data ?? new byte[16];
        Rasterizer.Shade(target, BitConverter.ToSingle(c, 0), BitConverter.ToSingle(c, 4), BitConverter.ToSingle(c, 8), shaderTexture);
    }

    public void Flush() { }

    public unsafe void CopyResource(ID3D11Resource destination, ID3D11Resource source)
    {
        var to = (ID3D11Texture2D)destination; var from = (ID3D11Texture2D)source;
        // Dimensions and formats are not compared and the shorter byte count is copied, whereas
        // Direct3D requires matching resources.
        Buffer.MemoryCopy((void*)from.Pixels, (void*)to.Pixels, to.Bytes, Math.Min(to.Bytes, from.Bytes));
    }

    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode)
    {
        var texture = (ID3D11Texture2D)resource;
        // Mode and subresource are ignored and the live pixels come back with unpadded rows;
        // Direct3D maps only CPU-accessible resources and may pad rows.
        return new MappedSubresource { DataPointer = texture.Pixels, RowPitch = (uint)texture.Width * 4, DepthPitch = (uint)texture.Bytes };
    }

    public void Unmap(ID3D11Resource resource, uint subresource) { }
}
