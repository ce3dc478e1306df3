/*
 * The HELIOS flight: settings, the options dialog, the Earth texture and the flight itself, which
 * opens a GpuView and drives GpuBench.Run with demo = true. A flight never creates a result.
 * DemoLifecycleQa checks that a flight completes, that Stop and closing the view end it as
 * Cancelled and that a failure ends it as Failed, with the owner window kept.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RenreTra;

/// <summary>Seconds 0 flies until stopped.</summary>
public sealed record DemoSettings(bool Explore, int Seconds, bool Enhanced, int Width, int Height)
{
    public bool Continuous => Seconds == 0;
    /// <summary>The standard 60-second orbit flight at 1280×720.</summary>
    public static DemoSettings Showcase { get; } = new(false, 60, false, 1280, 720);
}

internal static class Demo
{
    public static async Task<DemoOutcome> ShowAsync(IWin32Window owner, bool qa, Func<CancellationToken, Action<GpuFrame>, nint, List<GpuResult>>? render = null, Action<Exception>? failed = null, bool direct = true, DemoSettings? settings = null)
    {
        settings ??= DemoSettings.Showcase;
        using var stop = new CancellationTokenSource();
        await using var sensors = new FlightSensors();
        using var view = new GpuView(() => stop.Cancel(), () => sensors.Text, true, settings.Explore ? "EARTH FLIGHT · HELIOS EXPLORE" : null);
        view.Show(owner);
        nint window = direct ? view.StartDirectPresentation() : 0;
        render ??= (ct, present, target) => GpuBench.Run(ct, new Progress<string>(), qa, present, true, false, target, settings);
        try
        {
            await Task.Run(() => render(stop.Token, frame =>
            {
                // QA flights keep each previewed view for review before the view takes the bitmap.
                if (qa) frame.Image?.Save($"demo-frame-{frame.Frame}.png");
                view.PresentFromWorker(frame, stop.Token);
            }, window));
            return stop.IsCancellationRequested ? DemoOutcome.Cancelled : DemoOutcome.Completed;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return DemoOutcome.Cancelled; }
        catch (Exception error)
        {
            failed?.Invoke(error);
            Diagnostics.Record("GPU flight failed", error);
            return DemoOutcome.Failed;
        }
        finally { view.Complete(); }
    }

    /// <summary>--demo flies the showcase; --demo-qa renders its five QA views and writes
    /// demo-qa-passed.txt or demo-qa-error.txt.</summary>
    public static void Run(bool qa)
    {
        ApplicationConfiguration.Initialize();
        using var owner = new Form { Text = "RenreTra HELIOS", Size = new Size(780, 560), BackColor = Palette.Background };
        owner.Shown += async (_, _) =>
        {
            Exception? error = null;
            try
            {
                var outcome = await ShowAsync(owner, qa, null, e => error = e, !qa);
                if (outcome == DemoOutcome.Failed || qa && outcome != DemoOutcome.Completed) throw new Exception("HELIOS flight ended as " + outcome, error);
                if (qa) File.WriteAllText("demo-qa-passed.txt", "HELIOS QA flight rendered its five views. No benchmark result generated. " + DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                if (qa) File.WriteAllText("demo-qa-error.txt", ex.ToString());
                Environment.ExitCode = 1;
            }
            finally { owner.Close(); }
        };
        Application.Run(owner);
    }
}

internal sealed class DemoOptions : Form
{
    private readonly ComboBox scene = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox duration = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox size = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckBox enhanced = new() { Text = "Enhanced detail", Dock = DockStyle.Fill, ForeColor = Palette.Text, BackColor = Color.Transparent };
    private static readonly int[] Seconds = { 60, 180, 600, 0 };
    private static readonly (int, int)[] Sizes = { (1280, 720), (1920, 1080), (2560, 1440), (3840, 2160) };

    public DemoOptions()
    {
        Text = "RenreTra.app · GPU flight"; Size = new Size(520, 440); StartPosition = FormStartPosition.CenterParent;
        BackColor = Palette.Background; ForeColor = Palette.Text; Font = Palette.Font(10); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var grid = Palette.Grid(10, 40, 44, 22, 34, 22, 34, 22, 34, 36, -100); grid.Padding = new Padding(22); Controls.Add(grid);
        grid.Controls.Add(Palette.Label("HELIOS visual flight", 16, style: FontStyle.Bold));
        grid.Controls.Add(Palette.Label("A visual study of the graphics path. It creates no benchmark result and nothing is uploaded.", 9, Palette.Muted));
        scene.Items.AddRange(new object[] { "Earth flight · explore", "Orbit · standard" }); scene.SelectedIndex = 0;
        duration.Items.AddRange(new object[] { "60 seconds", "3 minutes", "10 minutes", "Continuous until stopped" }); duration.SelectedIndex = 0;
        size.Items.AddRange(Sizes.Select(s => $"{s.Item1} × {s.Item2}").Cast<object>().ToArray()); size.SelectedIndex = 0;
        grid.Controls.Add(Palette.Label("SCENE", 9, Palette.Muted)); grid.Controls.Add(scene);
        grid.Controls.Add(Palette.Label("DURATION", 9, Palette.Muted)); grid.Controls.Add(duration);
        grid.Controls.Add(Palette.Label("RENDER SIZE", 9, Palette.Muted)); grid.Controls.Add(size);
        grid.Controls.Add(enhanced);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
        var start = new BenchButton { Text = "Start flight", Primary = true, DialogResult = DialogResult.OK };
        var cancel = new BenchButton { Text = "Cancel", DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { start, cancel }); grid.Controls.Add(buttons);
        AcceptButton = start; CancelButton = cancel;
    }

    public DemoSettings Settings => new(scene.SelectedIndex == 0, Seconds[duration.SelectedIndex], enhanced.Checked, Sizes[size.SelectedIndex].Item1, Sizes[size.SelectedIndex].Item2);
}

/// <summary>Binds the Earth image (Assets/earth.jpg beside the program) to pixel-shader slot 0;
/// without the art a blank placeholder image is bound.</summary>
internal sealed class EarthTexture : IDisposable
{
    private readonly ID3D11DeviceContext context;
    private readonly ID3D11Texture2D texture;
    private readonly ID3D11ShaderResourceView view;

    public EarthTexture(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.context = context;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "earth.jpg");
        using var image = File.Exists(path) ? new Bitmap(path) : Placeholder();
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var pixels = new byte[image.Width * image.Height * 4];
        try
        {
            for (int y = 0; y < image.Height; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width * 4, image.Width * 4);
        }
        finally { image.UnlockBits(data); }
        // The bitmap holds BGRA; the texture is RGBA.
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        texture = device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)image.Width, (uint)image.Height, 1, 1, BindFlags.ShaderResource));
        context.UpdateSubresource(pixels, texture);
        view = device.CreateShaderResourceView(texture);
        context.PSSetShaderResource(0, view);
    }

    private static Bitmap Placeholder()
    {
        var image = new Bitmap(512, 256);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.FromArgb(46, 84, 120));
        return image;
    }

    public void Dispose() { context.PSSetShaderResource(0, null); view.Dispose(); texture.Dispose(); }
}

internal static class DemoLifecycleQa
{
    public static void Run()
    {
        ApplicationConfiguration.Initialize();
        using var owner = new Form { Text = "RenreTra flight lifecycle QA", Size = new Size(780, 560) };
        owner.Shown += async (_, _) =>
        {
            try
            {
                var evidence = new List<object>();
                foreach (var mode in new[] { "complete", "stop", "close", "failure" })
                {
                    var settings = new DemoSettings(mode == "complete", mode == "complete" ? 3 : 0, false, 640, 360);
                    Exception? error = null; int frames = 0;
                    var outcome = await Demo.ShowAsync(owner, false, (ct, present, window) => GpuBench.Run(ct, new Progress<string>(), true, frame =>
                    {
                        frames++; present(frame);
                        if (mode == "failure") throw new IOException("Injected flight failure");
                        if (frames == 3 && mode is "stop" or "close")
                            owner.BeginInvoke(new Action(() => { foreach (var view in Application.OpenForms.OfType<GpuView>().ToArray()) { if (mode == "close") view.Close(); else view.RequestStop(); } }));
                    }, true, true, window, settings), e => error = e, true, settings);
                    var expected = mode == "complete" ? DemoOutcome.Completed : mode == "failure" ? DemoOutcome.Failed : DemoOutcome.Cancelled;
                    if (outcome != expected || !owner.Visible || mode == "failure" && error is not IOException || mode != "failure" && error != null)
                        throw new Exception($"Flight {mode} ended as {outcome} ({frames} frames): {error}");
                    evidence.Add(new { mode, outcome = outcome.ToString(), frames });
                }
                File.WriteAllText("demo-lifecycle-qa-passed.txt", System.Text.Json.JsonSerializer.Serialize(evidence));
            }
            catch (Exception error)
            {
                File.WriteAllText("demo-lifecycle-qa-error.txt", error.ToString());
                Environment.ExitCode = 1;
            }
            finally { owner.Close(); }
        };
        Application.Run(owner);
    }
}
