/*
 * Allocated-memory checks. "ram" tests a region of this process's memory, "vram" textures created
 * through the graphics device and read back through a staging copy. Each pass writes and verifies
 * one pattern (zeros, ones, alternating bits, then Stability's address-dependent pattern) over the
 * whole region until the duration is reached or the caller cancels.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RenreTra;

internal static class MemoryChecks
{
    private const int Chunk = 64;
    private static readonly byte[] Uniform = { 0x00, 0xFF, 0x55, 0xAA };

    public static Task<MemoryCheckReport> Run(string kind, int mib, int seconds, IProgress<string> progress, CancellationToken ct)
        => Task.Run(() => Execute(kind, mib, seconds, progress, ct), CancellationToken.None);

    private static MemoryCheckReport Execute(string kind, int mib, double seconds, IProgress<string> progress, CancellationToken ct)
    {
        var report = new MemoryCheckReport { kind = kind, requested_mib = mib };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (kind == "ram") Ram(report, seconds, progress, ct, clock);
            else Vram(report, seconds, progress, ct, clock);
            report.stop_reason = "duration_reached";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { report.stop_reason = "cancelled"; }
        catch (OutOfMemoryException error) { report.stop_reason = "allocation_failed"; report.failure = error.Message; }
        catch (Exception error) { report.stop_reason = "runtime_error"; report.failure = error.GetType().Name + ": " + error.Message; }
        report.elapsed_seconds = clock.Elapsed.TotalSeconds;
        if (report.errors > 0 && report.stop_reason == "duration_reached") report.stop_reason = "correctness_error";
        return report;
    }

    /// <summary>Counts bytes that differ from the pattern of this pass; pass 4, 9, … is the address pattern.</summary>
    private static long Check(byte[] region, int pass, CancellationToken ct)
    {
        if (pass % 5 == 4) return Stability.Verify(region, pass, ct);
        byte expected = Uniform[pass % 5];
        long errors = 0;
        for (int i = 0; i < region.Length; i++) { if ((i & 262143) == 0) ct.ThrowIfCancellationRequested(); if (region[i] != expected) errors++; }
        return errors;
    }

    private static void Write(byte[] region, int pass, CancellationToken ct)
    {
        if (pass % 5 == 4) Stability.Fill(region, pass, ct); else region.AsSpan().Fill(Uniform[pass % 5]);
    }

    private static void Ram(MemoryCheckReport report, double seconds, IProgress<string> progress, CancellationToken ct, System.Diagnostics.Stopwatch clock)
    {
        report.device = "System RAM (memory allocated to this process)";
        report.scope = "Only memory privately allocated to RenreTra was written and verified; memory used by the OS and other apps was not tested.";
        // At most half of the memory that the sensors report as available.
        using (var telemetry = new Telemetry())
        {
            var available = telemetry.Read().FirstOrDefault(s => s.Group == "Memory" && s.Kind == "Data" && s.Name == "Memory Available")?.Value;
            report.tested_mib = available is double gb ? Math.Max(1, Math.Min(report.requested_mib, (int)(gb * 1024 / 2))) : report.requested_mib;
        }
        var regions = Enumerable.Range(0, (report.tested_mib + Chunk - 1) / Chunk).Select(i => new byte[Math.Min(Chunk, report.tested_mib - i * Chunk) * 1048576]).ToList();
        for (int pass = 0; clock.Elapsed.TotalSeconds < seconds; pass++)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var region in regions) { Write(region, pass, ct); report.errors += Check(region, pass, ct); }
            report.pattern_passes++;
            progress.Report($"RAM check · pass {report.pattern_passes} · {report.errors} mismatches · {clock.Elapsed.TotalSeconds:F0} / {seconds:F0} s");
        }
    }

    private static unsafe void Vram(MemoryCheckReport report, double seconds, IProgress<string> progress, CancellationToken ct, System.Diagnostics.Stopwatch clock)
    {
        if (D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_0 }, out var deviceBase, out _, out var contextBase).Failure)
            D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Warp, DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_0 }, out deviceBase, out _, out contextBase).CheckError();
        using var device = deviceBase!; using var context = contextBase!;
        using var dxgi = device.QueryInterface<IDXGIDevice>(); using var adapter = dxgi.GetAdapter(); using var adapter1 = adapter.QueryInterface<IDXGIAdapter1>();
        var description = adapter1.Description1;
        report.device = description.Description;
        report.scope = "Textures allocated through the graphics driver, written on the device and read back through a staging copy. The driver manages residency and paging; not every physical VRAM cell is covered.";
        // A quarter of the local budget: dedicated memory, or shared memory where there is none.
        ulong budget = description.DedicatedVideoMemory > 0 ? description.DedicatedVideoMemory : description.SharedSystemMemory;
        report.tested_mib = (int)Math.Max(1, Math.Min((ulong)report.requested_mib, budget / 4 / 1048576));
        const int width = 4096;
        var textures = new List<(ID3D11Texture2D Texture, ID3D11RenderTargetView View, int Rows)>();
        try
        {
            for (int left = report.tested_mib; left > 0; left -= Chunk)
            {
                int rows = Math.Min(Chunk, left) * 1048576 / (width * 4);
                var texture = device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, width, (uint)rows, 1, 1, BindFlags.RenderTarget));
                textures.Add((texture, device.CreateRenderTargetView(texture), rows));
            }
            var expected = new byte[textures.Max(t => t.Rows) * width * 4];
            for (int pass = 0; clock.Elapsed.TotalSeconds < seconds; pass++)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var (texture, view, rows) in textures)
                {
                    var region = expected.Length == rows * width * 4 ? expected : new byte[rows * width * 4];
                    Write(region, pass, ct);
                    if (pass % 5 == 4) context.UpdateSubresource(region, texture);
                    else { float c = Uniform[pass % 5] / 255f; context.ClearRenderTargetView(view, new Color4(c, c, c, c)); }
                    using var stage = device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, width, (uint)rows, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    context.CopyResource(stage, texture);
                    var map = context.Map(stage, 0, MapMode.Read);
                    try
                    {
                        for (int y = 0; y < rows; y++)
                        {
                            ct.ThrowIfCancellationRequested();
                            byte* row = (byte*)map.DataPointer + (long)y * map.RowPitch;
                            for (int x = 0, offset = y * width * 4; x < width * 4; x++) if (row[x] != region[offset + x]) report.errors++;
                        }
                    }
                    finally { context.Unmap(stage, 0); }
                }
                report.pattern_passes++;
                progress.Report($"VRAM check · pass {report.pattern_passes} · {report.errors} mismatches · {clock.Elapsed.TotalSeconds:F0} / {seconds:F0} s");
            }
        }
        finally { foreach (var (texture, view, _) in textures) { view.Dispose(); texture.Dispose(); } }
    }

    /// <summary>--memory-qa: a clean timed RAM and VRAM check and a cancelled one; writes memory-check-qa.json.</summary>
    public static void SelfTest()
    {
        var ram = Execute("ram", 16, 1, new Progress<string>(), CancellationToken.None);
        var vram = Execute("vram", 16, 1, new Progress<string>(), CancellationToken.None);
        foreach (var report in new[] { ram, vram })
            if (report.stop_reason != "duration_reached" || report.errors != 0 || report.pattern_passes == 0 || report.tested_mib != 16)
                throw new Exception($"{report.kind} check failed: {report.stop_reason} {report.failure}");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        if (Execute("ram", 16, 30, new Progress<string>(), cancelled.Token).stop_reason != "cancelled") throw new Exception("Memory check cancellation failed");
        File.WriteAllText("memory-check-qa.json", System.Text.Json.JsonSerializer.Serialize(new[] { ram, vram }));
    }
}
