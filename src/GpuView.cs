/*
 * Displays a running GPU benchmark and keeps four statistic cards in step with each rendered
 * frame. Frames arrive either as bitmaps shown in a zoomed picture box or, after
 * StartDirectPresentation hands out a child surface's window handle, drawn straight onto that
 * surface. Worker threads call PresentFromWorker, which marshals to the UI thread and runs
 * Present; Present takes ownership of the frame bitmap, fills the cards from frame fields and
 * regex matches on the sensor text, and rebuilds the details text. The Stop button and window
 * closing call the cancel delegate until Complete marks the run finished. Layout reflows the cards
 * between one row and a two-by-two grid and keeps the surface at 16:9.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RenreTra;

/// <summary>GPU visual area with a statistics HUD and controls beneath it.</summary>
public sealed class GpuView : Form
{
    /// <summary>
    /// Set only by Complete; afterwards Stop closes the window instead of cancelling, and closing
    /// no longer calls cancel.
    /// </summary>
    private bool completed;
    private readonly bool demo;
    internal string AdapterUsed { get; private set; } = "";
    private readonly Action cancel;
    private readonly Func<string> sensorText;
    private readonly string artCredit;
    private readonly BenchButton stop = new() { Text = "Stop GPU test", Width = 136, Height = 42, Margin = new Padding(0) };
    /// <summary>
    /// Docking is off because fit positions it by hand as the largest centred 16:9 rectangle in the
    /// viewport.
    /// </summary>
    private readonly GpuSurface surface = new() { Visible = false, Dock = DockStyle.None };
    private readonly PictureBox image = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Palette.Background };
    private readonly Label adapter = Palette.Label("Preparing the graphics device…", 9f, Palette.Muted);
    private readonly Label[] values = new Label[4];
    private readonly Label[] notes = new Label[4];
    private readonly BenchCard[] cards = new BenchCard[4];
    private readonly TableLayoutPanel stats = new() { Dock = DockStyle.Fill, Margin = new Padding(0) };
    /// <summary>
    /// Layout overwrites the third row's height, which holds the statistics and buttons.
    /// </summary>
    private readonly TableLayoutPanel root = Palette.Grid(3, 44, -100, 116);

    /// <summary>
    /// Swaps the bitmap view for the surface and returns its handle; reading Handle creates the
    /// window if it does not exist yet.
    /// </summary>
    internal nint StartDirectPresentation()
    {
        surface.Visible = true;
        image.Visible = false; surface.BringToFront();
        return surface.Handle;
    }

    public GpuView(Action cancel, Func<string> sensors, bool demo = false, string? heading = null)
    {
        // The credit is appended to the details text only for headings starting with "EARTH
        // FLIGHT"; the comparison with true makes a null heading count as no match.
        artCredit = heading?.StartsWith("EARTH FLIGHT") == true ? "\n\nEarth imagery: NASA Earth Observatory / NASA GSFC SVS. Clouds, lights and satellites are artistic, not live data. Full source credits in Notices/NASA-Earth.txt." : "";
        this.demo = demo; this.cancel = cancel; sensorText = sensors;
        Text = "RenreTra.app · " + (demo ? "HELIOS / visual flight" : "Orbit 4 / HELIOS · GPU benchmark"); BackColor = Palette.Background; Size = new Size(1100, 780);
        MinimumSize = new Size(640, 480); StartPosition = FormStartPosition.CenterParent; Font = Palette.Font(10); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        root.Padding = new Padding(18); Controls.Add(root);
        root.Controls.Add(Palette.Label(heading ?? (demo ? "HELIOS / VISUAL FLIGHT · NO SCORE" : "ORBIT 4 / HELIOS · GPU BENCHMARK"), 17, Palette.Text, FontStyle.Bold));
        var viewport = new Panel { Dock = DockStyle.Fill, BackColor = Palette.Background, Margin = new Padding(0) }; root.Controls.Add(viewport);
        Action fit = () =>
        {
            // Example: a 1000×500 viewport gives vw = min(1000, 888) = 888 and vh = 499, placed at
            // x = 56, y = 0.
            int vw = Math.Min(viewport.ClientSize.Width, viewport.ClientSize.Height * 16 / 9); int vh = vw * 9 / 16;
            surface.Bounds = new Rectangle((viewport.ClientSize.Width - vw) / 2, (viewport.ClientSize.Height - vh) / 2, vw, vh);
        };
        viewport.Controls.Add(image); viewport.Controls.Add(surface); viewport.Resize += (_, _) => fit();
        var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0, 8, 0, 0) };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148)); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bottom.Controls.Add(adapter, 0, 0); bottom.SetColumnSpan(adapter, 2);
        bottom.Controls.Add(stats, 0, 1);
        root.Controls.Add(bottom);
        void Layout()
        {
            // Compact means under 850 pixels at 96 DPI, e.g. 1600 px at 192 DPI is 800 wide, so
            // cards use 2×2 and the bottom row becomes 176 × 2 = 352 px.
            float dpi = this.ScreenDpi / 96f; bool compact = ClientSize.Width / dpi < 850;
            root.RowStyles[2].Height = (compact ? 176 : 116) * dpi;
            int columns = compact ? 2 : 4;
            stats.SuspendLayout(); stats.ColumnCount = columns; stats.RowCount = compact ? 2 : 1;
            stats.ColumnStyles.Clear(); stats.RowStyles.Clear();
            for (int c = 0; c < columns; c++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int r = 0; r < stats.RowCount; r++) stats.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / stats.RowCount));
            // Card i goes to column i % columns and row i / columns, so card 3 lands at (1,1) when
            // compact and (3,0) otherwise.
            for (int i = 0; i < cards.Length; i++) stats.SetCellPosition(cards[i], new TableLayoutPanelCellPosition(i % columns, i / columns));
            stats.ResumeLayout();
            // Refits the surface because the bottom row's height change resizes the viewport.
            fit();
        }
        var names = new[] { "FRAME LOOP", "GPU TIME", "GPU TEMPERATURE", "RENDER TARGET" };
        for (int i = 0; i < 4; i++)
        {
            var card = new BenchCard { Dock = DockStyle.Fill, Padding = new Padding(8, 5, 8, 5), Margin = new Padding(0, 0, 8, 4) };
            var inner = Palette.Grid(3, 14, -100, 15);
            inner.Controls.Add(Palette.Label(names[i], 8f, Palette.Muted, FontStyle.Bold));
            // The render target card gets a smaller font for its "width × height" text.
            values[i] = Palette.Label("—", i == 3 ? 15 : 19, Palette.Accent, FontStyle.Bold);
            notes[i] = Palette.Label("Waiting…", 8f, Palette.Muted);
            inner.Controls.Add(values[i]); inner.Controls.Add(notes[i]); card.Controls.Add(inner);
            cards[i] = card; stats.Controls.Add(card);
        }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 0), Margin = new Padding(0) };
        stop.Text = demo ? "Stop flight" : "Stop GPU test"; stop.Click += (_, _) => { if (completed) Close(); else cancel(); };
        actions.Controls.Add(stop);
        var detail = new BenchButton { Text = "ⓘ  Details", Width = 136, Height = 28, Margin = new Padding(0, 3, 0, 0), AccessibleName = "Measurement details" };
        // currentDetails is read at click time, so the dialog shows what the latest Present wrote.
        detail.Click += (_, _) => MessageBox.Show(this, currentDetails, "RenreTra.app · Measurement details", MessageBoxButtons.OK, MessageBoxIcon.Information);
        actions.Controls.Add(detail);
        bottom.Controls.Add(actions, 1, 1);
        // BeginInvoke runs Layout after the DPI change event has finished rather than inside it.
        Resize += (_, _) => Layout(); Compat.OnDpiChanged(this, Layout);
        // Shrinks the window to the screen's working area less 16 px, e.g. a 780 px tall window on
        // a 720 px working area becomes 704 px, and moves it inside that area, as Mono may centre
        // it over a smaller owner past the screen's edge.
        Shown += (_, _) => { var screen = Screen.FromControl(this).WorkingArea; Size = new Size(Math.Min(Width, screen.Width - 16), Math.Min(Height, screen.Height - 16)); Location = new Point(Math.Max(screen.X, Math.Min(Left, screen.Right - Width)), Math.Max(screen.Y, Math.Min(Top, screen.Bottom - Height))); Layout(); };
        Layout();
        FormClosing += (_, _) => { if (!completed) cancel(); };
    }
    private string currentDetails = "Preparing measurements…";

    /// <summary>
    /// Runs on a worker thread and blocks until Present finishes on the UI thread. If anything
    /// throws, the frame bitmap is disposed here; failures with the token cancelled become
    /// OperationCanceledException, and any other exception is rethrown unchanged.
    /// </summary>
    public void PresentFromWorker(GpuFrame frame, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // A form without a live handle cannot take Invoke. When the token is not cancelled,
            // this exception reaches the second catch, which disposes the bitmap and rethrows it.
            if (IsDisposed || Disposing || !IsHandleCreated) throw new OperationCanceledException(token);
            Invoke(new Action(() =>
            {
                // Checked again because the token may be cancelled while the call waits for the UI
                // thread.
                token.ThrowIfCancellationRequested();
                Present(frame);
            }));
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            frame.Image?.Dispose();
            throw new OperationCanceledException(token);
        }
        catch
        {
            frame.Image?.Dispose();
            throw;
        }
    }

    internal void RequestStop() => cancel();

    /// <summary>
    /// The form owns frame.Image from here: the new bitmap is shown before the old one is disposed,
    /// and on a disposed form the incoming bitmap is disposed instead.
    /// </summary>
    public void Present(GpuFrame frame)
    {
        if (IsDisposed)
        {
            frame.Image?.Dispose();
            return;
        }
        AdapterUsed = frame.Adapter;
        if (frame.Image is not null)
        {
            var old = image.Image; image.Image = frame.Image; old?.Dispose();
        }
        adapter.Text = $"{frame.Adapter}  ·  {(frame.Hardware ? (demo ? "Visual / long test · no score" : "Hardware rendering") : "SOFTWARE QA · NOT RANKED")}";
        // A LoopFps of zero or less shows "Warming up".
        values[0].Text = frame.LoopFps > 0 ? $"{frame.LoopFps:N1} FPS" : "Warming up"; notes[0].Text = $"GPU render {frame.AverageFps:N1} FPS";
        values[1].Text = $"{frame.GpuMs:N2} ms"; notes[1].Text = "Isolated GPU draw";
        string text = sensorText();
        // Matches "GPU" or "GPU temperature", whitespace, then a number and °C; "GPU temperature
        // 65.0 °C" yields "65.0 °C".
        var gpuTemp = Regex.Match(text, @"GPU(?: temperature)?\s+([0-9.,]+\s*°C)", RegexOptions.IgnoreCase);
        values[2].Text = gpuTemp.Success ? gpuTemp.Groups[1].Value : "—";
        var clock = Regex.Match(text, @"GPU core clock\s+([0-9.,]+)\s*MHz", RegexOptions.IgnoreCase);
        var load = Regex.Match(text, @"GPU load\s+([0-9.,]+)\s*%", RegexOptions.IgnoreCase);
        // Example: clock 1800 and load 97 give "1800 MHz · 97 %"; without a clock the note says
        // "Live GPU sensor" if a temperature matched, otherwise "Sensor unavailable".
        notes[2].Text = clock.Success ? $"{clock.Groups[1].Value} MHz" + (load.Success ? $" · {load.Groups[1].Value} %" : "") : gpuTemp.Success ? "Live GPU sensor" : "Sensor unavailable";
        values[3].Text = $"{frame.Width} × {frame.Height}"; notes[3].Text = $"{frame.Elapsed:N1} s · {frame.Frame:N0} frames";
        currentDetails = (demo ? "Visual / long test only. No benchmark result is saved, ranked or uploaded.\n\n" : "") +
            (demo ? "Flight FPS is a short rolling average; elapsed time and frame count cover the whole run.\n\n" : "") +
            "Frame loop includes rendering, driver waits, DXGI presentation and inter-frame UI overhead. GPU render isolates shader time using GPU timestamps. Neither is commercial game FPS or physical display scanout.\n\n" +
            text + "\n\nSensor availability depends on hardware/access. Missing readings are unknown, not zero." + artCredit;
    }

    /// <summary>
    /// Throws if any value label or Stop has zero size, if its screen rectangle is not fully inside
    /// every ancestor's client area, or if Stop starts within the left 60% of the client width
    /// (before x = 600 on a 1000 px client).
    /// </summary>
    internal void AssertHudLayout()
    {
        foreach (Control c in values.Cast<Control>().Append(stop))
        {
            if (c.Width <= 0 || c.Height <= 0) throw new Exception("GPU HUD control collapsed");
            var r = c.RectangleToScreen(c.ClientRectangle);
            for (var p = c.Parent; p is not null; p = p.Parent)
                if (!p.RectangleToScreen(p.ClientRectangle).Contains(r)) throw new Exception("GPU HUD clipped: " + c.Text);
        }
        if (stop.PointToScreen(Point.Empty).X < PointToScreen(Point.Empty).X + ClientSize.Width * .6)
            throw new Exception("Stop is not on the right of the statistics");
    }

    /// <summary>
    /// Marks the run finished before closing, so the FormClosing handler does not call cancel.
    /// </summary>
    public void Complete() { if (!IsDisposed) { completed = true; Close(); } }

    protected override void Dispose(bool disposing)
    {
        // Disposes the last bitmap Present left in the picture box, since the form owns it.
        if (disposing) image.Image?.Dispose();
        base.Dispose(disposing);
    }
}
