/*
 * Lets the user pick a memory kind, a size in MiB and a duration, runs `MemoryChecks.Run` on that
 * region without blocking the window, and shows and optionally saves the resulting report. `Start`
 * disables the inputs and creates a cancellation source, which the Stop button and a close request
 * both cancel. It then awaits the run, hands the report to the caller's `completed` callback and
 * builds a text summary. A close requested mid-run is held back by `FormClosing` and carried out
 * by `Start`'s `finally` block once the run has settled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenreTra;

internal sealed class MemoryCheckWindow : Form
{
    private readonly ComboBox kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox size = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox duration = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly BenchButton run = new() { Text = "Run memory check", Primary = true, Width = 180 };
    private readonly BenchButton stop = new() { Text = "Stop", Width = 100, Enabled = false };
    private readonly BenchButton save = new() { Text = "Save report", Width = 130, Enabled = false };
    private readonly Label progress = Palette.Label("Ready. No memory is tested until you choose Run.", 9f, Palette.Accent, FontStyle.Regular);
    private readonly TextBox reportText = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
        BackColor = Palette.Card,
        ForeColor = Palette.Text,
        BorderStyle = BorderStyle.FixedSingle
    };
    /// <summary>
    /// Receives each finished report after it is stored in `report` and before the summary text is
    /// built.
    /// </summary>
    private readonly Action<MemoryCheckReport> completed;
    /// <summary>
    /// Non-null only while a run is in progress, so the Stop and close handlers use `?.` to cancel.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// True from the start of `Start` until its `finally` block, and `FormClosing` reads it to
    /// decide whether to defer the close.
    /// </summary>
    private bool running;
    /// <summary>
    /// Set when the user tries to close mid-run, so that `Start` closes the window after the run
    /// ends.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Null until a run completes, and the Save button stays disabled while it is null.
    /// </summary>
    private MemoryCheckReport? report;

    public MemoryCheckWindow(Action<MemoryCheckReport> completed)
    {
        this.completed = completed;
        Text = "RenreTra.app · Allocated memory checks";
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = Palette.Font(10f, FontStyle.Regular);
        Size = new Size(780, 620);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);

        // Six rows, filled in the order the controls are added below: title, description, options,
        // progress, report text and buttons.
        TableLayoutPanel grid = Palette.Grid(6, 42f, 64f, 68f, 34f, -100f, 48f);
        grid.Padding = new Padding(24);
        Controls.Add(grid);
        grid.Controls.Add(Palette.Label("Check the region you can test.", 22f, null, FontStyle.Bold));
        grid.Controls.Add(Palette.Label("Writes and verifies only memory privately allocated to this app. Other apps and the OS remain loaded. A clean result is an indication for that region, not a guarantee about occupied or untested RAM/VRAM.", 10f, Palette.Muted, FontStyle.Regular));

        TableLayoutPanel options = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(0) };
        for (int column = 0; column < 3; column++)
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        options.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        options.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        options.Controls.Add(Palette.Label("TEST", 9f, null, FontStyle.Regular), 0, 0);
        options.Controls.Add(Palette.Label("MiB REQUESTED", 9f, null, FontStyle.Regular), 1, 0);
        options.Controls.Add(Palette.Label("DURATION", 9f, null, FontStyle.Regular), 2, 0);
        kind.Items.AddRange(new object[] { "System RAM", "GPU memory / VRAM" });
        kind.SelectedIndex = 0;
        // `Start` reads `size.Text` with `int.Parse`, so every entry must stay a plain integer;
        // index 1 selects 256 MiB.
        size.Items.AddRange(new object[] { "128", "256", "512", "1024" });
        size.SelectedIndex = 1;
        // The order must match the seconds array in `Start` (30, 60, 300, 900); index 1 selects 60
        // seconds.
        duration.Items.AddRange(new object[] { "30 seconds", "60 seconds", "5 minutes", "15 minutes" });
        duration.SelectedIndex = 1;
        options.Controls.Add(kind, 0, 1);
        options.Controls.Add(size, 1, 1);
        options.Controls.Add(duration, 2, 1);
        grid.Controls.Add(options);
        grid.Controls.Add(progress);
        grid.Controls.Add(reportText);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        buttons.Controls.AddRange(new Control[] { run, stop, save });
        grid.Controls.Add(buttons);

        run.Click += async (_, _) => await Start();
        stop.Click += (_, _) => cancel?.Cancel();
        save.Click += (_, _) =>
        {
            if (report == null) return;
            using SaveFileDialog dialog = new() { Filter = "JSON report|*.json", FileName = "RenreTra-" + report.kind + "-check.json" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        };
        // Closing mid-run is cancelled and turned into a cancellation request; `Start`'s `finally`
        // calls `Close` again once `running` is false, and then this handler lets the close
        // through.
        FormClosing += (_, e) =>
        {
            if (running)
            {
                closing = true;
                e.Cancel = true;
                cancel?.Cancel();
            }
        };
        Shown += (_, _) =>
        {
            // Shrinks the window to fit the screen's working area minus 16 px, setting
            // `MinimumSize` first so it cannot hold the size above the screen; on a 600 px high
            // working area, height becomes min(620, 584) = 584.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width - 16), Math.Min(MinimumSize.Height, area.Height - 16));
            Size = new Size(Math.Min(Width, area.Width - 16), Math.Min(Height, area.Height - 16));
        };

        reportText.Text = "Allocation is capped conservatively from available RAM or the GPU's local-memory budget. The driver manages GPU residency and paging; the test does not claim coverage of every physical VRAM cell.\r\n\r\nPatterns: zeros, ones, alternating bits and address-dependent data. Stop is available while running. Nothing is published automatically.";
    }

    private async Task Start()
    {
        running = true;
        // The chained assignment disables every input at once so the settings cannot change during
        // a run.
        run.Enabled = save.Enabled = kind.Enabled = size.Enabled = duration.Enabled = false;
        stop.Enabled = true;
        cancel = new CancellationTokenSource();
        try
        {
            // Index 0 maps to "ram" and any other index to "vram", and the duration index picks
            // seconds from the array; for example, index 2 gives 300.
            report = await MemoryChecks.Run(
                kind.SelectedIndex == 0 ? "ram" : "vram",
                int.Parse(size.Text),
                new[] { 30, 60, 300, 900 }[duration.SelectedIndex],
                new Progress<string>(text =>
                {
                    // `Progress<T>` posts to the context captured at its creation on the UI
                    // thread, and the `IsDisposed` check skips updates that arrive after the
                    // window is gone.
                    if (!IsDisposed) progress.Text = text;
                }),
                cancel.Token);
            completed(report);
            // A result counts as clean only when the run reached its duration with zero errors;
            // any error means mismatches, and zero errors with another stop reason (such as a user
            // stop) is reported as incomplete.
            reportText.Text = (report.stop_reason == "duration_reached" && report.errors == 0
                    ? "No mismatches observed in the tested region."
                    : report.errors > 0
                        ? "Memory mismatches detected. Check stability before trusting performance scores."
                        : "The check is incomplete; zero observed errors is not a clean certification.")
                + "\r\n\r\nDevice: " + report.device
                + "\r\nRequested: " + report.requested_mib + " MiB"
                + "\r\nActually allocated/tested: " + report.tested_mib + " MiB"
                + "\r\nPattern passes: " + report.pattern_passes
                + "\r\nMismatches: " + report.errors
                + "\r\nElapsed: " + report.elapsed_seconds.ToString("N1") + " s"
                + "\r\nOutcome: " + report.stop_reason
                + "\r\n" + report.failure
                + "\r\n\r\n" + report.scope;
            progress.Text = "Check finished · " + report.stop_reason;
        }
        finally
        {
            // Runs even if `MemoryChecks.Run` throws, so the buttons come back and any earlier
            // `report` is kept for saving.
            running = false;
            cancel.Dispose();
            cancel = null;
            // The window may already be disposed here, so the controls are only touched when it
            // still exists.
            if (!IsDisposed)
            {
                run.Enabled = kind.Enabled = size.Enabled = duration.Enabled = true;
                save.Enabled = report != null;
                stop.Enabled = false;
                // Carries out the close deferred by `FormClosing`; it now succeeds because
                // `running` is false.
                if (closing) Close();
            }
        }
    }
}
