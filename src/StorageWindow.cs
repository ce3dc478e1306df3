/*
 * Lets the user pick a folder and a file size, runs StorageCheck.Run asynchronously on them, and
 * shows its progress and final figures in a read-only text box. The run handler locks the inputs
 * and creates a cancellation source that both the Stop button and the closing handler signal, then
 * restores the controls in its finally block. A finished report stays in a field so Save can write
 * it as indented JSON. Closing during a run is deferred until the awaited run returns.
 */
using System.Text.Json;

namespace RenreTra;

internal sealed class StorageWindow : Form
{
    private readonly TextBox folder = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly ComboBox size = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox output = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        BackColor = Palette.Card, ForeColor = Palette.Text
    };

    private readonly BenchButton run = new() { Text = "Run file I/O test", Primary = true, Width = 180 };
    private readonly BenchButton stop = new() { Text = "Stop", Width = 100, Enabled = false };
    private readonly BenchButton save = new() { Text = "Save JSON", Width = 120, Enabled = false };
    /// <summary>
    /// Non-null only while a run is in progress, so the null-conditional Cancel calls in Stop and
    /// FormClosing do nothing between runs.
    /// </summary>
    private CancellationTokenSource? cancel;
    private bool running;
    /// <summary>
    /// Set when the user tries to close during a run; the run's finally block then calls Close
    /// again, which goes through because running is already false.
    /// </summary>
    private bool closing;
    private StorageReport? report;

    public StorageWindow()
    {
        Text = "RenreTra.app · Storage / file I/O";
        Size = new Size(780, 620);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = Palette.Font(10f, FontStyle.Regular);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);

        var grid = Palette.Grid(6, 42, 70, 44, 40, -100f, 48f);
        grid.Padding = new Padding(24);
        Controls.Add(grid);
        grid.Controls.Add(Palette.Label("A closer look at your storage.", 22, null, FontStyle.Bold));
        grid.Controls.Add(Palette.Label("Creates, writes, reads and removes only its own temporary file. Save your work first. At least 1 GiB of space is kept free. OS and controller caches influence these readings; this is not a raw-disk or drive-health test.", 10, Palette.Muted, FontStyle.Regular));
        var folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        folder.Text = Path.GetTempPath();
        var browse = new BenchButton { Text = "Folder…", Dock = DockStyle.Fill };
        browse.Click += (_, _) => { using var dialog = new FolderBrowserDialog { SelectedPath = folder.Text }; if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; };
        folderRow.Controls.Add(folder);
        folderRow.Controls.Add(browse);
        grid.Controls.Add(folderRow);
        size.Items.AddRange(["64 MiB", "128 MiB", "256 MiB", "512 MiB"]);
        // Index 1 selects "128 MiB"; the run handler maps this index into its own size array, so
        // the item order must match that array.
        size.SelectedIndex = 1;
        grid.Controls.Add(size);
        grid.Controls.Add(output);
        output.Text = "Sequential write + read in MB/s.\r\n4 KiB random reads: queue depth 1, 4,096 operations, IOPS and p99 request latency.\r\n\r\nA completed pass verifies the bytes in the file; it does not certify the physical disk. No leaderboard score is generated.";
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        buttons.Controls.AddRange([run, stop, save]);
        grid.Controls.Add(buttons);

        run.Click += async (_, _) =>
        {
            running = true;
            // Save stays disabled after a failed or interrupted run, even though report may still
            // hold an earlier result, until a later run succeeds.
            run.Enabled = browse.Enabled = size.Enabled = save.Enabled = false;
            stop.Enabled = true;
            cancel = new CancellationTokenSource();
            try
            {
                // SelectedIndex picks the MiB count, for example index 2 gives 256. The Progress
                // instance is created on the UI thread, so its callbacks are posted back there and
                // may set output.Text directly.
                report = await StorageCheck.Run(folder.Text, new[] { 64, 128, 256, 512 }[size.SelectedIndex],
                    new Progress<string>(text => output.Text = text), cancel.Token);
                output.Text = $"Outcome: {report.stop_reason}\r\nWrite: {report.sequential_write_mbps:N1} MB/s\r\nRead: {report.sequential_read_mbps:N1} MB/s\r\nRandom read: {report.random_read_iops:N0} IOPS\r\np99: {report.random_read_p99_ms:N3} ms\r\nVerification mismatches: {report.verification_errors:N0}\r\n\r\n{report.scope}";
                save.Enabled = true;
            }
            catch (Exception error) { output.Text = "Test could not complete: " + error.Message; }
            finally
            {
                running = false;
                cancel.Dispose();
                cancel = null;
                run.Enabled = browse.Enabled = size.Enabled = true;
                stop.Enabled = false;
                // The earlier close attempt was cancelled by FormClosing, so the window closes
                // here only after the run has finished and the token has been disposed.
                if (closing) Close();
            }
        };
        stop.Click += (_, _) => cancel?.Cancel();
        save.Click += (_, _) =>
        {
            if (report is null) return;
            using var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "RenreTra-file-io.json" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        };
        FormClosing += (_, e) => { if (running) { e.Cancel = true; closing = true; cancel?.Cancel(); } };
    }
}
