/*
 * Main window that runs the benchmark, stability, graphics and upload workflows and shows their
 * results and live sensors. It builds four page panels inside one host and shows one at a time
 * through SelectView. A background loop samples sensors every 750 ms and posts each sample to the
 * UI thread through ApplySensors, which updates min/max ranges and feeds any active run capture.
 * Run, RunStability, RestoreLocalRun and Upload share the result, stability, uploaded and
 * recoveryPath state. After they change it, ShowMeasurements, SelectView and Busy redraw the
 * result tiles, the primary button and the enabled flags. In QA mode the constructor walks through
 * the UI states, saves screenshots and throws when an action or input control is clipped.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace RenreTra;
public sealed class MainForm : Form {
    /// <summary>
    /// Hosts all four page panels at once; SelectView hides every panel except the chosen one.
    /// </summary>
    readonly Panel pages = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 12) };
    readonly Label status = Palette.Label("Ready. Nothing leaves this PC unless you choose to upload.", 10, Palette.Muted);
    readonly Label hardware = Palette.Label("Reading your hardware…", 10, Palette.Muted);
    readonly Label healthSummary = Palette.Label("Run a benchmark to collect sensor observations.", 10, Palette.Muted);
    /// <summary>
    /// Non-null only while Run is in progress; ApplySensors passes each sample to it until
    /// finished_utc is set, and Run's finally block clears it.
    /// </summary>
    RunConfiguration? runCapture;
    /// <summary>
    /// Holds at most one report per kind, because OpenMemoryChecks removes the same kind before
    /// adding; Run copies it into each new result's diagnostics.
    /// </summary>
    readonly List<MemoryCheckReport> memoryReports = [];
    readonly Label resultBody = Palette.Label("No measurements yet. Run a benchmark to see your CPU and memory throughput here.", 11, Palette.Muted);
    readonly Label resultTitle = Palette.Label("A baseline for your next build.", 23, style: FontStyle.Bold);
    readonly BenchButton start = new() { Primary = true, Text = "Run benchmark", Width = 210 };
    readonly BenchButton demo = new() { Text = "GPU flight", Width = 110 };
    readonly BenchButton stop = new() { Text = "Stop", Width = 90, Enabled = false };
    readonly BenchButton save = new() { Text = "Save JSON", Width = 115, Enabled = false };
    readonly BenchButton detail = new() { Text = "Details", Width = 110, Enabled = false };
    /// <summary>
    /// Button order must match the views array: index 0 Benchmark, 1 Stability, 2 Results, 3
    /// Hardware, which is also what Ctrl+1 to Ctrl+4 select.
    /// </summary>
    readonly BenchButton[] nav = [new() { Text = "01  Benchmark" }, new() { Text = "02  Stability" }, new() { Text = "03  Results" }, new() { Text = "04  Hardware" }];
    readonly CheckBox graphics = new() { Text = "Include graphics · Orbit 4 / HELIOS", Checked = true, AutoSize = false, Dock = DockStyle.Fill, ForeColor = Palette.Text, BackColor = Color.Transparent };
    /// <summary>
    /// Zero is allowed here; Run only asks for confirmation when this value is above zero.
    /// </summary>
    readonly DurationControl sustained = new(0, 600);
    readonly DurationControl stressDuration = new(30, 600, 60);
    /// <summary>
    /// Filled by the constructor before the first SelectView call; SelectView walks views and nav
    /// with the same index, so both need four entries.
    /// </summary>
    readonly Panel[] views = new Panel[4];
    /// <summary>
    /// These four lists are filled by Page, BuildBenchmark and BuildStability and only read by
    /// CompactLayout; optionGrids and optionCards share indices, 0 for the benchmark page and 1 for
    /// the stability page, by build order.
    /// </summary>
    readonly List<TableLayoutPanel> pageGrids = [];
    readonly List<TableLayoutPanel> optionGrids = [];
    readonly List<TableLayoutPanel> bodies = [];
    readonly List<BenchCard> optionCards = [];
    readonly DataGridView specGrid = DataGrid(), sensorGrid = DataGrid();
    readonly Label sensorSummary = Palette.Label("Waiting for the first sensor sample…", 9, Palette.Muted);
    readonly BenchButton[] hardwareTabs = [new() { Text = "CPU", Width = 105 }, new() { Text = "GPU", Width = 105 }, new() { Text = "Memory", Width = 105 }, new() { Text = "Board", Width = 105 }, new() { Text = "Sensors", Width = 105 }];
    /// <summary>
    /// One title, value and note label per summary card on the Hardware page; SetCritical writes
    /// all three for one index.
    /// </summary>
    readonly Label[] criticalTitles = new Label[3], criticalValues = new Label[3], criticalNotes = new Label[3];
    readonly Font importantSensorFont = Palette.Font(10, FontStyle.Bold);
    /// <summary>
    /// Stays null until BuildHardware runs, which is why CompactLayout checks it.
    /// </summary>
    TableLayoutPanel? hardwareLayout;
    /// <summary>
    /// Set when a workload starts and cleared when the user clicks a hardware tab; while set, Run
    /// and WorkloadProgress may switch the shown tab on their own.
    /// </summary>
    bool followWorkload;
    /// <summary>
    /// Static component fields read once in StartMonitor; RenderHardware filters them by tab and
    /// Run copies up to 256 of them into the run capture.
    /// </summary>
    List<HardwareField> fields = [];
    /// <summary>
    /// Latest full sensor snapshot; ApplySensors replaces the whole list rather than merging into
    /// it.
    /// </summary>
    List<SensorReading> live = [];
    /// <summary>
    /// Minimum and maximum per sensor Id since the app started; entries are only added or widened,
    /// never removed.
    /// </summary>
    readonly Dictionary<string, (double Min, double Max)> sensorRange = [];
    string selectedHardware = "CPU";
    /// <summary>
    /// Cancelled on FormClosing to end the sampling loop started by StartMonitor.
    /// </summary>
    readonly CancellationTokenSource monitorStop = new();
    Task? monitorTask;

    /// <summary>
    /// Shared factory for the spec grid and the sensor grid so both get the same read-only,
    /// full-row-selection dark styling.
    /// </summary>
    static DataGridView DataGrid() => new WorkbenchGrid { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Palette.Card, BorderStyle = BorderStyle.None, GridColor = Palette.Line, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 34, RowTemplate = { Height = 28 }, DefaultCellStyle = new() { BackColor = Palette.Card, ForeColor = Palette.Text, SelectionBackColor = Color.FromArgb(38, 70, 88), SelectionForeColor = Palette.Text, Font = Palette.Font(10) }, ColumnHeadersDefaultCellStyle = new() { BackColor = Palette.Background, ForeColor = Palette.Accent, Font = Palette.Font(9, FontStyle.Bold) }, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
    /// <summary>
    /// DoubleBuffered is a protected property, so a subclass is needed to turn it on; this reduces
    /// flicker when the sensor grid is rewritten on every sample.
    /// </summary>
    private sealed class WorkbenchGrid : DataGridView { public WorkbenchGrid() => DoubleBuffered = true; }
    /// <summary>
    /// Builds the Hardware page: header, tab strip, three summary cards, a summary line, then the
    /// spec and sensor grids side by side. CompactLayout rewrites the first four row heights, so
    /// the row order here must match its arrays.
    /// </summary>
    Panel BuildHardware() {
        var view = new Panel();
        var layout = Palette.Grid(5, 40, 40, 104, 52, -100); hardwareLayout = layout; view.Controls.Add(layout);
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = new Padding(0) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        header.Controls.Add(Palette.Label("Live hardware monitor.", 21, style: FontStyle.Bold));
        var sensorsButton = new BenchButton { Text = "Sensor access ↗", Dock = DockStyle.Fill, Width = 140, Height = 36 };
        // Changing sensor access is refused while a test runs; otherwise the setup dialog is shown
        // modally and disposed on return.
        sensorsButton.Click += (_, _) => { if (busy) { status.Text = "Stop the current test before changing sensor access."; return; } using var dialog = new SensorSetup(); dialog.ShowDialog(this); };
        header.Controls.Add(sensorsButton);
        var memory = new BenchButton { Text = "Memory checks", Dock = DockStyle.Fill, Width = 140, Height = 36 };
        memory.Click += (_, _) => OpenMemoryChecks();
        header.Controls.Add(memory); layout.Controls.Add(header);
        var tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        // The tab text is copied into a local per button so each closure selects its own tab; a
        // manual click also stops the tab from following the workload.
        foreach (var button in hardwareTabs) { var name = button.Text; button.Click += (_, _) => { followWorkload = false; selectedHardware = name; RenderHardware(); }; tabs.Controls.Add(button); }
        layout.Controls.Add(tabs);
        var critical = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
        critical.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var index = 0; index < 3; index++) {
            critical.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            var card = new BenchCard { Padding = new Padding(9), Margin = new Padding(0, 0, index == 2 ? 0 : 8, 5) };
            var stack = Palette.Grid(3, 18, -100, 20); card.Controls.Add(stack);
            criticalTitles[index] = Palette.Label("LIVE READING", 8, Palette.Muted, FontStyle.Bold);
            criticalValues[index] = Palette.Label("Unavailable", 18, Palette.Accent, FontStyle.Bold);
            criticalNotes[index] = Palette.Label("Waiting for sensors", 8, Palette.Muted);
            stack.Controls.Add(criticalTitles[index]); stack.Controls.Add(criticalValues[index]); stack.Controls.Add(criticalNotes[index]);
            critical.Controls.Add(card, index, 0);
        }
        layout.Controls.Add(critical);
        layout.Controls.Add(sensorSummary);
        specGrid.Columns.Add("component", "COMPONENT"); specGrid.Columns.Add("field", "REPORTED FIELD"); specGrid.Columns.Add("value", "STATIC / REPORTED VALUE");
        // The component column still receives a value for each row but is hidden; the full
        // component and source appear only in the cell tooltips.
        specGrid.Columns[0].Visible = false;
        specGrid.Columns[1].FillWeight = 100; specGrid.Columns[2].FillWeight = 160;
        foreach (var label in new[] { "DEVICE / SENSOR", "CURRENT", "MIN", "MAX", "UNIT" }) sensorGrid.Columns.Add(label, label);
        // FillWeight values are relative, so the name column gets 200 of 485 shares of the width.
        float[] widths = [200, 90, 75, 75, 45];
        for (var index = 0; index < widths.Length; index++) sensorGrid.Columns[index].FillWeight = widths[index];
        var details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        specGrid.Margin = new Padding(0, 0, 10, 0);
        sensorGrid.Margin = new Padding(0);
        details.Controls.Add(specGrid, 0, 0);
        details.Controls.Add(sensorGrid, 1, 0);
        layout.Controls.Add(details);
        return view;
    }
    /// <summary>
    /// Lower numbers sort first in the sensor grid: temperatures, then clocks, loads, power, fans,
    /// voltages, data; any other kind gets 10 and sorts last.
    /// </summary>
    static int SensorPriority(SensorReading s) => s.Kind switch { "Temperature" => 0, "Clock" => 1, "Load" => 2, "Power" => 3, "Fan" => 4, "Voltage" => 5, "Data" or "SmallData" => 6, _ => 10 };
    /// <summary>
    /// Fills one summary card from readings that have a value. With none it shows Unavailable,
    /// hinting at Sensor access for temperatures. Otherwise it shows the mean when average is set,
    /// or the maximum. Unit and colour come from the first usable reading. Example: CPU
    /// temperatures 61.2 and 74.8 give "74.8 °C" with the note "Highest reported reading"; MHz and
    /// RPM are shown without decimals.
    /// </summary>
    void SetCritical(int index, string title, IEnumerable<SensorReading> readings, bool average = false) {
        var usable = readings.Where(s => s.Value.HasValue).ToList();
        criticalTitles[index].Text = title.ToUpperInvariant();
        if (usable.Count == 0) { criticalValues[index].Text = "Unavailable"; criticalValues[index].ForeColor = Palette.Muted; criticalNotes[index].Text = title.Contains("temperature", StringComparison.OrdinalIgnoreCase) ? "Check Sensor access before a run" : "No supported live reading"; return; }
        var value = average ? usable.Average(s => s.Value!.Value) : usable.Max(s => s.Value!.Value);
        var sample = usable[0]; var unit = sample.Unit;
        criticalValues[index].Text = value.ToString(unit is "MHz" or "RPM" ? "N0" : "N1") + (unit.Length > 0 ? " " + unit : "");
        criticalValues[index].ForeColor = sample.Kind == "Temperature" ? Color.FromArgb(245, 192, 132) : Palette.Accent;
        criticalNotes[index].Text = average ? $"Mean · {usable.Count} reported sensors" : usable.Count > 1 ? "Highest reported reading" : sample.Name;
    }
    /// <summary>
    /// CPU clock readings named like a core, plus OS-reported readings whose Id starts with
    /// windows-power/, which are not required to have Core in the name.
    /// </summary>
    IEnumerable<SensorReading> CpuClocks() => live.Where(s => s.Group == "Cpu" && s.Kind == "Clock" && (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) || s.Id.StartsWith("windows-power/")));
    /// <summary>
    /// Averages the CPU clocks into one card; when any reading comes from the OS path, the title
    /// and note say so, because those are not effective hardware clocks.
    /// </summary>
    void SetCpuClock(int index) {
        var clocks = CpuClocks().ToList();
        var operatingSystem = clocks.Any(s => s.Id.StartsWith("windows-power/"));
        SetCritical(index, operatingSystem ? "OS-reported CPU clock" : "Core clock · mean", clocks, true);
        if (operatingSystem) criticalNotes[index].Text = "Windows report; not effective clock";
    }
    /// <summary>
    /// Chooses three summary metrics for the selected tab; the default branch covers the Sensors
    /// tab with CPU temperature, GPU temperature and CPU clock.
    /// </summary>
    void RenderCritical() {
        var cpu = live.Where(s => s.Group == "Cpu");
        var gpu = live.Where(s => s.Group.StartsWith("Gpu"));
        var memory = live.Where(s => s.Group == "Memory");
        var board = live.Where(s => s.Group is "Motherboard" or "SuperIO");
        switch (selectedHardware) {
            case "CPU":
                SetCritical(0, "CPU temperature", cpu.Where(s => s.Kind == "Temperature"));
                SetCpuClock(1);
                var cpuLoad = cpu.Where(s => s.Kind == "Load" && s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase) && s.Value.HasValue);
                // Prefers loads named Total and takes their maximum; without any, it averages
                // every CPU load instead, which is why the average flag is the negation of
                // cpuLoad.Any().
                SetCritical(2, "CPU load", cpuLoad.Any() ? cpuLoad : cpu.Where(s => s.Kind == "Load"), !cpuLoad.Any()); break;
            case "GPU":
                SetCritical(0, "GPU temperature", gpu.Where(s => s.Kind == "Temperature"));
                SetCritical(1, "GPU core clock", gpu.Where(s => s.Kind == "Clock" && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase)));
                SetCritical(2, "GPU load", gpu.Where(s => s.Kind == "Load" && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))); break;
            case "Memory":
                SetCritical(0, "Physical memory load", memory.Where(s => s.Kind == "Load" && !s.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase)));
                SetCritical(1, "Memory used", memory.Where(s => s.Kind == "Data" && s.Name.Contains("Used", StringComparison.OrdinalIgnoreCase) && !s.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase)));
                // Searches every group except GPU ones, so a memory clock reported under the board
                // or CPU still counts.
                SetCritical(2, "Live memory clock", live.Where(s => s.Kind == "Clock" && s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase) && !s.Group.StartsWith("Gpu"))); break;
            case "Board":
                SetCritical(0, "Board temperature", board.Where(s => s.Kind == "Temperature"));
                SetCritical(1, "Fan speed · highest", board.Where(s => s.Kind == "Fan"));
                SetCritical(2, "CPU / core voltage", board.Where(s => s.Kind == "Voltage" && (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) || s.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase)))); break;
            default:
                SetCritical(0, "CPU temperature", cpu.Where(s => s.Kind == "Temperature"));
                SetCritical(1, "GPU temperature", gpu.Where(s => s.Kind == "Temperature"));
                SetCpuClock(2); break;
        }
    }
    /// <summary>
    /// Called at the start of Run and RunStability: it jumps to the Hardware page on the CPU tab
    /// and rebuilds the spec grid so the user watches the load live.
    /// </summary>
    void BeginWorkloadMonitoring() {
        followWorkload = true;
        selectedHardware = "CPU";
        SelectView(3);
        RenderHardware(rebuildSpecs: true);
    }
    /// <summary>
    /// Progress callback for benchmark runs; a message containing "Checking memory" moves to the
    /// Memory tab only while the tab still follows the workload, and it redraws only when the
    /// Hardware page is showing.
    /// </summary>
    void WorkloadProgress(string message) {
        status.Text = message;
        if (followWorkload && message.Contains("Checking memory", StringComparison.OrdinalIgnoreCase)) { selectedHardware = "Memory"; if (current == 3) RenderHardware(); }
    }
    /// <summary>
    /// Redraws the Hardware page for selectedHardware. The spec grid and tab highlight change only
    /// with the tab, so ApplySensors passes false to skip them on every sample, while the summary
    /// cards and sensor rows are always refreshed.
    /// </summary>
    void RenderHardware(bool rebuildSpecs = true) {
        if (rebuildSpecs) {
            foreach (var button in hardwareTabs) { button.Selected = button.Text == selectedHardware; button.Invalidate(); }
            specGrid.Rows.Clear();
            // The Sensors tab lists every field; other tabs keep only fields whose Tab matches.
            // The Win32_ prefix is dropped from the visible column but kept in the tooltip.
            foreach (var f in fields.Where(x => selectedHardware == "Sensors" || x.Tab == selectedHardware)) { var index = specGrid.Rows.Add(f.Component.Replace("Win32_", ""), HardwareInfo.Label(f.Field), HardwareInfo.Describe(f)); foreach (DataGridViewCell cell in specGrid.Rows[index].Cells) cell.ToolTipText = f.Component + " · " + f.Source + "\n" + HardwareInfo.Describe(f); }
        }
        RenderCritical();
        // Sort order: kind priority, then readings with a value before unavailable ones (false
        // sorts before true), then device and name.
        var visible = live.Where(s => selectedHardware switch { "CPU" => s.Group == "Cpu", "GPU" => s.Group.StartsWith("Gpu"), "Memory" => s.Group == "Memory", "Board" => s.Group is "Motherboard" or "SuperIO", _ => true }).OrderBy(SensorPriority).ThenBy(s => !s.Value.HasValue).ThenBy(s => s.Device).ThenBy(s => s.Name).ToList();
        // Rows are recreated only when the count or the Id sequence in the row Tags differs;
        // otherwise cells are updated in place so scroll position and selection survive each tick.
        // The placeholder row has no Tag, so it never matches and always forces a rebuild.
        if (sensorGrid.Rows.Count != visible.Count || visible.Where((s, i) => i >= sensorGrid.Rows.Count || (string)sensorGrid.Rows[i].Tag! != s.Id).Any()) {
            sensorGrid.Rows.Clear();
            foreach (var s in visible) { var row = sensorGrid.Rows.Add(); sensorGrid.Rows[row].Tag = s.Id; }
        }
        for (var index = 0; index < visible.Count; index++) {
            var s = visible[index];
            var hasRange = sensorRange.TryGetValue(s.Id, out var range);
            var row = sensorGrid.Rows[index];
            var cells = row.Cells;
            var kindPrefix = s.Kind == "Temperature" ? "TEMP · " : s.Kind == "Clock" ? "CLOCK · " : "";
            cells[0].Value = kindPrefix + (selectedHardware == "Sensors" ? s.Device + " / " : "") + s.Name;
            // Clocks have no decimals and other kinds one; only temperatures and clocks repeat the
            // unit here. Example: a clock of 3612.4 shows as "3,612 MHz" under an en-US culture.
            cells[1].Value = s.Value.HasValue ? s.Value.Value.ToString(s.Kind == "Clock" ? "N0" : "N1") + (s.Kind is "Temperature" or "Clock" ? " " + s.Unit : "") : "Unavailable";
            // A dash means this Id has never had a value, so no entry exists in sensorRange.
            cells[2].Value = hasRange ? range.Min.ToString("N1") : "—";
            cells[3].Value = hasRange ? range.Max.ToString("N1") : "—";
            cells[4].Value = s.Unit;
            row.DefaultCellStyle.ForeColor = s.Kind == "Temperature" ? Color.FromArgb(245, 192, 132) : s.Kind == "Clock" ? Palette.Accent : Palette.Text;
            row.DefaultCellStyle.Font = s.Kind is "Temperature" or "Clock" ? importantSensorFont : sensorGrid.DefaultCellStyle.Font;
            foreach (DataGridViewCell cell in cells) cell.ToolTipText = s.Device + " / " + s.Name + " · " + s.Kind + " (" + s.Unit + ")";
        }
        // With no matching sensors one placeholder row is shown; it is the only row without a Tag.
        if (sensorGrid.Rows.Count == 0) sensorGrid.Rows.Add("No supported live sensors in this view", "Unavailable", "—", "—", "");
    }
    /// <summary>
    /// Reads static hardware fields off the UI thread, renders them, then starts the sampling loop
    /// on the thread pool.
    /// </summary>
    async Task StartMonitor() {
        fields = await Task.Run(HardwareInfo.Read);
        // The form may have closed while the fields were being read.
        if (IsDisposed) return;
        RenderHardware();
        monitorTask = Task.Run(async () => {
            using var telemetry = new Telemetry();
            // WaitForNextTickAsync throws OperationCanceledException once monitorStop is
            // cancelled; the catch below turns that into a normal end of the loop, and the using
            // blocks then dispose the timer and telemetry.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(750));
            try {
                while (await timer.WaitForNextTickAsync(monitorStop.Token)) {
                    var sample = telemetry.Read();
                    // Telemetry is read on the worker; BeginInvoke posts the result to the UI
                    // thread without waiting and is skipped when the window has no live handle.
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(() => ApplySensors(sample));
                }
            } catch (OperationCanceledException) { }
        }, monitorStop.Token);
    }
    /// <summary>
    /// Runs on the UI thread for every sample: stores the snapshot, feeds an active run capture,
    /// widens the min/max ranges, rewrites the summary line and redraws the Hardware page when it
    /// is visible.
    /// </summary>
    void ApplySensors(List<SensorReading> readings) {
        if (IsDisposed) return;
        live = readings;
        // Observation stops once Run sets finished_utc, so readings taken after the workload are
        // not counted.
        if (runCapture is not null && runCapture.finished_utc is null) runCapture.Observe(readings);
        foreach (var sample in readings.Where(x => x.Value.HasValue)) {
            var value = sample.Value!.Value;
            // Ranges only widen: samples of 70, 65 and 82 for one Id leave (65, 82).
            if (sensorRange.TryGetValue(sample.Id, out var range)) sensorRange[sample.Id] = (Math.Min(range.Min, value), Math.Max(range.Max, value));
            else sensorRange[sample.Id] = (value, value);
        }
        var clocks = CpuClocks().Where(s => s.Value.HasValue).ToList();
        var clockText = clocks.Count > 0 ? clocks.Average(s => s.Value!.Value).ToString("N0") + " MHz" + (clocks.Any(s => s.Id.StartsWith("windows-power/")) ? " (OS-reported)" : " (hardware)") : "Unavailable";
        // Group is matched by prefix, so "Gpu" covers every group starting with Gpu; the hottest
        // reading is shown.
        string Temperature(string group) { var values = readings.Where(s => s.Group.StartsWith(group) && s.Kind == "Temperature" && s.Value.HasValue).ToList(); return values.Count > 0 ? values.Max(s => s.Value!.Value).ToString("N1") + " °C" : "Unavailable"; }
        sensorSummary.Text = $"LIVE · {DateTime.Now:HH:mm:ss} · CPU {Temperature("Cpu")} / {clockText} · GPU temperature {Temperature("Gpu")}\n{SensorBridge.Status}. Current/min/max since app start; unavailable is not zero.";
        // Only the visible Hardware page is redrawn, and without rebuilding its spec grid.
        if (current == 3) RenderHardware(false);
    }
    readonly TableLayoutPanel metrics = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
    readonly TextBox title = new() { Text = "My RenreTra run", BackColor = Palette.Card, ForeColor = Palette.Text, BorderStyle = BorderStyle.FixedSingle };
    readonly ComboBox category = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ProgressBar activity = new() { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, Visible = false, MarqueeAnimationSpeed = 35, Margin = new Padding(0) };
    /// <summary>
    /// Exists only while a run, stability check or upload is in progress; Stop and Escape cancel
    /// it, and each of those methods disposes and clears it in its finally block.
    /// </summary>
    CancellationTokenSource? cancel;
    /// <summary>
    /// Run and RunStability clear both result and stability before starting, so at most one holds
    /// the report shown on the Results page.
    /// </summary>
    RunResult? result;
    StabilityReport? stability;
    int current;
    bool busy = false;
    /// <summary>
    /// uploaded is the result page URL returned by the server; recoveryPath is where
    /// PersistLocalRun last stored this result locally.
    /// </summary>
    string? uploaded, recoveryPath;
    /// <summary>The last Tools or Details menu, disposed when the next one opens or the form closes.</summary>
    ContextMenuStrip? menu;

    /// <summary>
    /// Builds every page, wires the buttons and keys, then runs the QA sequence or starts live
    /// monitoring once the window is shown, depending on qa.
    /// </summary>
    public MainForm(bool qa) {
        Text = "RenreTra.app · Your hardware workbench";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Palette.Background; ForeColor = Palette.Text; Font = Palette.Font(10);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        StartPosition = FormStartPosition.CenterScreen;
        var workingArea = Screen.FromControl(this).WorkingArea;
        // Fits the window to the screen with a 32 px margin: a working area of 1366×728 gives
        // 1100×696.
        Size = new Size(Math.Min(1100, workingArea.Width - 32), Math.Min(760, workingArea.Height - 32));
        MinimumSize = new Size(Math.Min(740, workingArea.Width - 32), Math.Min(540, workingArea.Height - 32));
        // Root rows, top to bottom: brand bar, navigation, page host, progress bar, action buttons
        // with status text.
        var root = Palette.Grid(5, 64, 44, -100, 4, 106);
        root.Padding = new Padding(24, 12, 24, 12); Controls.Add(root);
        var brand = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        brand.Controls.Add(new BrandLockup());
        Palette.Label("LOCAL FIRST   /   WINDOWS x64", 9, Palette.Accent).TextAlign = ContentAlignment.MiddleRight;
        var tools = new BenchButton { Text = "Tools ▾", Width = 95, Height = 34 };
        tools.Click += (_, _) => {
            if (busy) { status.Text = "Finish or stop the active test before starting another tool."; return; }
            menu?.Dispose(); menu = new ContextMenuStrip();
            menu.Items.Add("RAM / VRAM checks", null, (_, _) => OpenMemoryChecks());
            menu.Items.Add("Storage / file I/O", null, (_, _) => { using var window = new StorageWindow(); window.ShowDialog(this); });
            menu.Items.Add("Open a saved local run…", null, (_, _) => RestoreLocalRun());
            menu.Show(tools, new Point(0, tools.Height));
        };
        var rightTools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        rightTools.Controls.Add(tools); brand.Controls.Add(rightTools, 1, 0); root.Controls.Add(brand, 0, 0);
        var navBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        // The index is copied into capture so each navigation button opens its own page.
        foreach (var pair in nav.Select((button, index) => (button, index))) { var capture = pair.index; pair.button.Click += (_, _) => SelectView(capture); navBar.Controls.Add(pair.button); }
        root.Controls.Add(navBar, 0, 1); root.Controls.Add(pages, 0, 2); root.Controls.Add(activity, 0, 3);
        // Build order fixes the indices used by nav and SelectView; BuildResults also sets
        // resultsGrid and BuildHardware sets hardwareLayout for CompactLayout.
        views[0] = BuildBenchmark(); views[1] = BuildStability(); views[2] = BuildResults(); views[3] = BuildHardware();
        foreach (var view in views) { view.Dock = DockStyle.Fill; pages.Controls.Add(view); }
        var actionGrid = Palette.Grid(2, 44, -100); actionGrid.Margin = new Padding(0, 12, 0, 0);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) }; actions.Controls.AddRange([start, stop, save, detail, demo]);
        actionGrid.Controls.Add(actions, 0, 0); actionGrid.Controls.Add(status, 0, 1); root.Controls.Add(actionGrid, 0, 4);
        category.Items.AddRange(["desktop", "gaming", "laptop", "workstation", "server", "legacy"]); category.SelectedIndex = 0;
        demo.Click += async (_, _) => await RunDemo();
        // One primary button with page-dependent actions: Hardware goes back to Benchmark,
        // Benchmark runs, Stability starts the check. On Results it goes to Benchmark without a
        // result, uploads an unsent result, or opens the uploaded page.
        start.Click += async (_, _) => { if (current == 3) SelectView(0); else if (current == 0) await Run(); else if (current == 1) await RunStability(); else if (result is null) SelectView(0); else if (uploaded is null) await Upload(); else if (OnSite(uploaded)) Open(uploaded); };
        stop.Click += (_, _) => cancel?.Cancel(); save.Click += (_, _) => Save();
        // The menu opens above the Details button by offsetting it by its own preferred height.
        detail.Click += (_, _) => { menu?.Dispose(); menu = new ContextMenuStrip(); menu.Items.Add("Raw measurements JSON", null, (_, _) => RawData()); if (result is not null) menu.Items.Add("Health & memory observations", null, (_, _) => MessageBox.Show(this, string.Join("\n\n", HealthFeedback.Describe(result)), "Observations, not certification")); menu.Show(detail, new Point(0, -menu.PreferredSize.Height)); };
        // Closing cancels any run and the sampling loop and stops SensorBridge; the bold sensor
        // font is disposed only after closing because grid rows use it.
        FormClosing += (_, _) => { cancel?.Cancel(); monitorStop.Cancel(); SensorBridge.Stop(); }; FormClosed += (_, _) => { importantSensorFont.Dispose(); menu?.Dispose(); };
        // KeyPreview lets the form see keys before the focused control. Escape cancels only during
        // a test; Ctrl+1 to Ctrl+4 map D1 to D4 onto pages 0 to 3.
        KeyPreview = true; KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && busy) { cancel?.Cancel(); e.Handled = true; } if (e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D4) { SelectView(e.KeyCode - Keys.D1); e.Handled = true; } };
        SelectView(0);
        // The DPI handler defers CompactLayout with BeginInvoke, so it runs after the current
        // message has been handled.
        Resize += (_, _) => CompactLayout(); Compat.OnDpiChanged(this, CompactLayout); CompactLayout();
        // The screen is known for certain only once the window is shown, so size limits are fitted
        // again with a 16 px margin here.
        Shown += async (_, _) => {
            var area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width - 16), Math.Min(MinimumSize.Height, area.Height - 16));
            Size = new Size(Math.Min(Width, area.Width - 16), Math.Min(Height, area.Height - 16));
            CompactLayout();
            // QA mode never starts normal monitoring from here: errors go to ui-qa-error.txt with
            // exit code 1, and the window closes either way.
            if (qa) { try { await UiQa(); } catch (Exception error) { File.WriteAllText("ui-qa-error.txt", error.ToString()); Environment.ExitCode = 1; } Close(); return; }
            await StartMonitor();
            var detected = await Task.Run(Engine.Hardware);
            // ram_mb is converted with 1024 MB per GB, so 16384 shows as 16.0 GB.
            if (!IsDisposed) hardware.Text = $"{detected.cpu.Trim()}\n\n{detected.gpu.Trim()}\n\n{detected.threads} logical processors · {detected.ram_mb / 1024.0:F1} GB RAM";
        };
    }
    /// <summary>
    /// Builds the shared page frame: eyebrow, heading, subtitle and a two-column body.
    /// CompactLayout hides the eyebrow and subtitle (grid Controls[0] and [2]) and can collapse the
    /// body's right column, so both grids are registered in its lists.
    /// </summary>
    Panel Page(string eyebrow, string heading, string subtitle, out TableLayoutPanel body) {
        var view = new Panel { Margin = new Padding(0) };
        var grid = Palette.Grid(4, 26, 48, 44, -100); view.Controls.Add(grid); pageGrids.Add(grid);
        grid.Controls.Add(Palette.Label(eyebrow, 9, Palette.Accent, FontStyle.Bold));
        grid.Controls.Add(Palette.Label(heading, 24, style: FontStyle.Bold));
        grid.Controls.Add(Palette.Label(subtitle, 10, Palette.Muted));
        body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 12, 0, 0) };
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        grid.Controls.Add(body); bodies.Add(body);
        return view;
    }
    Panel BuildBenchmark() {
        var view = Page("MEASURE / COMPARE / UNDERSTAND", "Meet your silicon.", "Start with CPU + memory. Add graphics or a longer CPU run when you need them.", out var body);
        var options = new BenchCard { Artwork = true };
        // CompactLayout sets the first five row heights from arrays ordered like these rows and
        // hides Controls[1], the description label, on short windows.
        var stack = Palette.Grid(6, 34, 38, 42, 38, 40, -100); options.Controls.Add(stack); optionGrids.Add(stack); optionCards.Add(options);
        stack.Controls.Add(Palette.Label("Your benchmark", 15, style: FontStyle.Bold));
        stack.Controls.Add(Palette.Label("CPU single + multi-thread  /  RAM throughput + correctness", 10, Palette.Muted));
        stack.Controls.Add(graphics);
        stack.Controls.Add(Palette.Label("Extra sustained CPU time (seconds)", 10));
        stack.Controls.Add(sustained);
        stack.Controls.Add(Palette.Label("Save your work. Close demanding apps. Keep cooling clear.\nSensors are read where supported; missing readings stay unknown.", 9, Palette.Muted));
        body.Controls.Add(options);
        var machine = new BenchCard { Margin = new Padding(0) };
        var stats = Palette.Grid(3, -48, 32, -52); machine.Controls.Add(stats);
        stats.Controls.Add(new SiliconArt());
        stats.Controls.Add(Palette.Label("YOUR MACHINE", 9, Palette.Accent, FontStyle.Bold));
        stats.Controls.Add(hardware);
        body.Controls.Add(machine);
        return view;
    }
    Panel BuildStability() {
        var view = Page("CHECK / OBSERVE / INVESTIGATE", "Stay steady under load.", "A separate CPU + RAM correctness run — not a leaderboard score.", out var body);
        var options = new BenchCard();
        // Row order must match the stability arrays in CompactLayout; Controls[1], the description
        // label, is hidden on short windows.
        var stack = Palette.Grid(6, 36, 48, 34, 40, 52, -100); options.Controls.Add(stack); optionGrids.Add(stack); optionCards.Add(options);
        stack.Controls.Add(Palette.Label("CPU + RAM stability", 15, style: FontStyle.Bold));
        stack.Controls.Add(Palette.Label("Repeated CPU reference checks and changing memory patterns in a bounded 64 MiB region.", 10, Palette.Muted));
        stack.Controls.Add(Palette.Label("Test duration (seconds)", 10)); stack.Controls.Add(stressDuration);
        stack.Controls.Add(Palette.Label("30 seconds–10 minutes. Stop at any time.\nA local report is kept even when you cancel.", 10, Palette.Muted));
        stack.Controls.Add(Palette.Label("Save work first. Software stops at 95°C only when a CPU sensor is available. This is not whole-system certification.", 9, Palette.Muted));
        body.Controls.Add(options);
        var panel = new BenchCard { Margin = new Padding(0) }; var stats = Palette.Grid(3, -55, 38, -45); panel.Controls.Add(stats);
        stats.Controls.Add(new SiliconArt { Mode = "CHECK" }); stats.Controls.Add(Palette.Label("LESS GUESSWORK", 11, Palette.Accent, FontStyle.Bold)); stats.Controls.Add(Palette.Label("Actual duration. Separate error counts.\nAvailable sensors. An explicit stop reason.\n\nNo clock, voltage or power settings are changed.", 10, Palette.Muted));
        body.Controls.Add(panel);
        return view;
    }
    Panel BuildResults() {
        var view = new Panel();
        // CompactLayout sets this grid's first four row heights and hides Controls[4], the
        // observations card, on short windows.
        var stack = Palette.Grid(5, 26, 52, 54, 130, -100); resultsGrid = stack; view.Controls.Add(stack);
        stack.Controls.Add(Palette.Label("INSPECT / KEEP / SHARE", 9, Palette.Accent, FontStyle.Bold));
        stack.Controls.Add(resultTitle);
        stack.Controls.Add(resultBody); for (var index = 0; index < 3; index++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        stack.Controls.Add(metrics);
        var health = new BenchCard { Margin = new Padding(0, 16, 0, 0) };
        var healthRow = Palette.Grid(3, 30, -100, 36); health.Controls.Add(healthRow);
        healthRow.Controls.Add(Palette.Label("System observations.", 14, style: FontStyle.Bold));
        healthRow.Controls.Add(healthSummary);
        var healthButton = new BenchButton { Text = "Health & memory details", Width = 230 };
        healthButton.Click += (_, _) => { if (result is not null) MessageBox.Show(this, string.Join("\n\n", HealthFeedback.Describe(result)), "RenreTra.app · Observations, not certification", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        healthRow.Controls.Add(healthButton);
        stack.Controls.Add(health);
        return view;
    }
    /// <summary>
    /// Shows one page, highlights its navigation button and sets the primary button text. Benchmark
    /// and Stability show their own action; other pages show Run benchmark until a result exists,
    /// then Post &amp; Compare, then View &amp; Compare after upload.
    /// </summary>
    void SelectView(int index) {
        current = index;
        for (var i = 0; i < views.Length; i++) { views[i].Visible = i == index; nav[i].Selected = i == index; nav[i].Invalidate(); }
        views[index].BringToFront();
        start.Text = index == 0 ? "Run benchmark" : index == 1 ? "Start stability" : result is null ? "Run benchmark" : uploaded is null ? "Post & Compare →" : "View & Compare →";
        start.Enabled = !busy;
    }
    /// <summary>
    /// Starting work with neither a result nor a stability report clears the metric tiles; since
    /// Run and RunStability clear both first, every new run resets the Results page.
    /// </summary>
    void Busy(bool value) {
        if (value && result is null && stability is null) {
            foreach (var control in metrics.Controls.Cast<Control>().ToArray()) control.Dispose();
            metrics.Controls.Clear(); resultTitle.Text = "No completed measurements yet."; resultBody.Text = "A new run is in progress. Completed measurements will appear here.";
        }
        busy = value; demo.Enabled = !value;
        foreach (var item in nav) item.Enabled = true;
        // Inputs are locked while busy; Save and Details are enabled only when idle and when there
        // is a report to save or inspect.
        graphics.Enabled = sustained.Enabled = stressDuration.Enabled = !value; start.Enabled = !value; stop.Enabled = value; save.Enabled = detail.Enabled = !value && (result is not null || stability is not null); activity.Visible = value;
    }
    /// <summary>
    /// Switches to compact sizes using logical pixels, the client size divided by DeviceDpi/96.
    /// Example: 1200 px wide at 144 DPI is 800 logical, below 850, so the action buttons shrink;
    /// under 640 logical high, headers and descriptions are hidden.
    /// </summary>
    void CompactLayout() {
        var scale = this.ScreenDpi / 96f;
        var compact = ClientSize.Width / scale < 850;
        start.Width = (int)((compact ? 190 : 210) * scale); stop.Width = (int)((compact ? 65 : 90) * scale); save.Width = (int)((compact ? 95 : 115) * scale); detail.Width = (int)((compact ? 90 : 110) * scale); demo.Width = (int)(110 * scale);
        var compactPage = ClientSize.Height / scale < 640;
        foreach (var grid in pageGrids) {
            grid.RowStyles[0].Height = (compactPage ? 0 : 26) * scale;
            grid.RowStyles[1].Height = (compactPage ? 40 : 48) * scale;
            grid.RowStyles[2].Height = (compactPage ? 0 : 44) * scale;
            grid.Controls[0].Visible = grid.Controls[2].Visible = !compactPage;
        }
        for (var pageIndex = 0; pageIndex < optionGrids.Count; pageIndex++) {
            var stack = optionGrids[pageIndex];
            // Per-page heights for the five fixed option rows; a compact height of 0 collapses the
            // description row, which is also hidden.
            float[] normal = pageIndex == 0 ? [34, 38, 42, 38, 40] : [36, 48, 34, 40, 52];
            float[] reduced = pageIndex == 0 ? [30, 0, 36, 28, 36] : [30, 0, 28, 36, 42];
            var heights = compactPage ? reduced : normal;
            for (var row = 0; row < 5; row++) stack.RowStyles[row].Height = heights[row] * scale;
            stack.Controls[1].Visible = !compactPage; optionCards[pageIndex].Padding = new Padding((int)((compactPage ? 16 : 22) * scale));
        }
        // Narrow or short windows give the whole body width to the options card and hide the
        // right-hand card.
        foreach (var body in bodies) { var compactContent = compactPage || ClientSize.Width / scale < 850; body.ColumnStyles[0].Width = compactContent ? 100 : 58; body.ColumnStyles[1].Width = compactContent ? 0 : 42; body.Controls[1].Visible = !compactContent; }
        if (hardwareLayout is not null) {
            float[] normal = [40, 40, 104, 52], reduced = [34, 36, 96, 44];
            var heights = compactPage ? reduced : normal;
            for (var row = 0; row < 4; row++) hardwareLayout.RowStyles[row].Height = heights[row] * scale;
        }
        // The Results grid keeps its metrics row at 130 in both modes and hides only the
        // observations card.
        if (resultsGrid is not null) { float[] normal = [26, 52, 54, 130], reduced = [20, 44, 48, 130]; var heights = compactPage ? reduced : normal; for (var row = 0; row < 4; row++) resultsGrid.RowStyles[row].Height = heights[row] * scale; resultsGrid.Controls[4].Visible = !compactPage; }
    }
    TableLayoutPanel? resultsGrid;
    /// <summary>
    /// Rebuilds the three metric tiles from result, or from stability when there is no result;
    /// callers make sure one of them exists. Example: single_ops of 12,345,678 shows as "12.35" M
    /// ops/s.
    /// </summary>
    void ShowMeasurements() {
        foreach (var control in metrics.Controls.Cast<Control>().ToArray()) control.Dispose();
        metrics.Controls.Clear();
        var values = result is not null
            ? new[] { ("SINGLE THREAD", $"{result.measurements.single_ops / 1_000_000d:F2}", "M ops/s"), ("MULTI THREAD", $"{result.measurements.multi_ops / 1_000_000d:F2}", "M ops/s"), ("MEMORY COPY", $"{result.measurements.memory_mbps:N0}", "MB/s") }
            : new[] { ("ACTUAL DURATION", $"{stability!.elapsed_seconds:F1}", "seconds"), ("CPU ERRORS", stability.cpu_errors.ToString(), "detected"), ("MEMORY ERRORS", stability.memory_errors.ToString(), "detected") };
        foreach (var (label, number, unit) in values) {
            var tile = new BenchCard { Padding = new Padding(16), Dock = DockStyle.Fill };
            var stack = Palette.Grid(3, 22, -100, 22); tile.Controls.Add(stack);
            stack.Controls.Add(Palette.Label(label, 9, Palette.Muted, FontStyle.Bold));
            stack.Controls.Add(Palette.Label(number, 21, Palette.Accent, FontStyle.Bold));
            stack.Controls.Add(Palette.Label(unit, 9, Palette.Muted));
            metrics.Controls.Add(tile);
        }
        // Only benchmark results get observations here; the first four lines from HealthFeedback
        // are shown.
        if (result is not null)
            healthSummary.Text = string.Join("\n", HealthFeedback.Describe(result).Take(4)) + "\nPost & Compare saves privately; publishing is a separate choice.";
        resultTitle.Text = result is not null ? "Your measurements." : "Your stability report.";
        resultBody.Text = result is not null
            ? $"Local benchmark · {result.measurements.memory_errors} memory errors · {result.measurements.gpu_results.Count} graphics measurements. Inspect Raw data for every reading."
            : $"Stopped: {stability!.stop_reason} · {stability.cpu_checks:N0} CPU checks · {stability.memory_passes} memory passes. No benchmark score.";
        // After moving to the Results page, CompactLayout applies the size-dependent row heights
        // and visibility again.
        SelectView(2);
        CompactLayout();
    }
    /// <summary>
    /// The stability report is shown in preference to the result; the object cast lets ?? combine
    /// the two unrelated types.
    /// </summary>
    void RawData() {
        var json = JsonSerializer.Serialize((object?)stability ?? result, new JsonSerializerOptions { WriteIndented = true });
        using var dialog = new Form { Text = "RenreTra · Raw measurements", Size = new Size(750, 600), StartPosition = FormStartPosition.CenterParent, BackColor = Palette.Background };
        dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = json, Font = new Font("Consolas", 10), BackColor = Palette.Card, ForeColor = Palette.Text });
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// The dialog may report several times; each report replaces the earlier one of the same kind,
    /// and an existing result is updated, stored locally and redisplayed at once.
    /// </summary>
    void OpenMemoryChecks() {
        if (busy) return;
        using var dialog = new MemoryCheckWindow(report => {
            memoryReports.RemoveAll(r => r.kind == report.kind);
            memoryReports.Add(report);
            if (result is not null) { result.diagnostics = memoryReports.ToList(); PersistLocalRun(); ShowMeasurements(); }
        });
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// Runs the graphics scene alone with the chosen settings; it never creates or changes a
    /// result, and Busy(false) runs only while the window still exists.
    /// </summary>
    async Task RunDemo() {
        if (busy) return;
        using var options = new DemoOptions();
        if (options.ShowDialog(this) != DialogResult.OK) return;
        Busy(true);
        try {
            var outcome = await Demo.ShowAsync(this, false, settings: options.Settings);
            status.Text = outcome == DemoOutcome.Cancelled ? "HELIOS stopped. No benchmark result was created." : outcome == DemoOutcome.Completed ? "HELIOS complete. No benchmark result was created." : "HELIOS could not finish. The main window remains available; see local diagnostics.";
        } catch (Exception error) {
            // Failures are shown to the user and do not end the app.
            Diagnostics.ShowError("Could not open HELIOS", error, this);
        } finally { if (!IsDisposed) Busy(false); }
    }
    /// <summary>
    /// Full benchmark: CPU/RAM through Engine, then an optional graphics pass, then a local save
    /// and the Results page. Cancelling or failing during CPU/RAM discards the result; a graphics
    /// failure keeps it with a note.
    /// </summary>
    async Task Run() {
        // Extra sustained time needs an explicit OK; any other answer returns before any state
        // changes.
        if (sustained.Value > 0 && MessageBox.Show(this, "This keeps the CPU busy for longer. Save work and check cooling. Stops at 95°C only where sensors are available. Continue?", "Sustained CPU", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        string? gpuNote = null;
        // All prior state is cleared before Busy(true) so the Results page resets and no earlier
        // upload URL or save path carries over.
        result = null; stability = null; uploaded = null; recoveryPath = null; Busy(true);
        cancel = new CancellationTokenSource();
        // The capture takes at most 256 static fields and records the current snapshot before load
        // starts as its first observation.
        runCapture = new RunConfiguration { components = fields.Take(256).ToList() };
        runCapture.Observe(live);
        BeginWorkloadMonitoring();
        try {
            // Progress is created on the UI thread, so WorkloadProgress runs there; the capture
            // and memory reports are attached only after Engine returns.
            result = await Engine.Run(sustained.Value, new Progress<string>(WorkloadProgress), cancel.Token);
            result.configuration = runCapture;
            result.diagnostics = [.. memoryReports];
            if (graphics.Checked) {
                // Switches to the GPU tab only when the user has not picked a tab during the run.
                if (followWorkload) { selectedHardware = "GPU"; SelectView(3); RenderHardware(rebuildSpecs: true); }
                // The view can cancel the whole run through the callback and reads the live sensor
                // summary text on demand; using disposes it at the end of this block.
                using var renderer = new GpuView(() => cancel?.Cancel(), () => sensorSummary.Text);
                renderer.Show(this);
                nint graphicsWindow = renderer.StartDirectPresentation();
                try {
                    var measurements = result.measurements;
                    // The graphics benchmark runs on the thread pool and hands frames to the view
                    // from there; its progress text is posted back to the UI thread.
                    var results = await Task.Run(() => GpuBench.Run(cancel.Token, new Progress<string>(value => BeginInvoke(() => status.Text = value)),
                        false, frame => renderer.PresentFromWorker(frame, cancel.Token), false, false, graphicsWindow));
                    measurements.gpu_results = results;
                    if (!string.IsNullOrWhiteSpace(renderer.AdapterUsed)) result.gpu = renderer.AdapterUsed;
                } catch (OperationCanceledException) { gpuNote = "Graphics stopped; CPU/RAM results are retained. No partial GPU result."; }
                catch (Exception error) { var file = Diagnostics.Record("GPU benchmark failed", error); gpuNote = "Graphics unavailable: " + error.Message + " CPU/RAM results are retained. Local diagnostics: " + file; }
                finally { renderer.Complete(); }
            }
            status.Text = result.measurements.memory_errors == 0 ? "Complete. Results are local; inspect them before sharing." : "Memory errors detected. Inspect the raw readings before drawing conclusions.";
            // A graphics note replaces the completion message because it explains why GPU results
            // are missing.
            if (gpuNote is not null) status.Text = gpuNote;
            // Setting finished_utc ends sensor observation by ApplySensors before the result is
            // saved.
            if (runCapture is not null) runCapture.finished_utc = DateTime.UtcNow;
            PersistLocalRun();
            ShowMeasurements();
        } catch (OperationCanceledException) { result = null; status.Text = "Stopped. No partial benchmark was uploaded."; resultBody.Text = status.Text; }
        catch (Exception error) { result = null; status.Text = "Could not finish: " + error.Message; resultBody.Text = status.Text; }
        finally { cancel.Dispose(); cancel = null; runCapture = null; Busy(false); }
    }
    /// <summary>
    /// Runs the timed CPU/RAM correctness check after confirmation and shows its report; it does
    /// not fill result, so nothing from it can be uploaded.
    /// </summary>
    async Task RunStability() {
        if (MessageBox.Show(this, "Save work first and check cooling. This CPU/RAM run stops at 95°C only where sensors are available. No software test guarantees stability. Continue?", "CPU/RAM stability", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        result = null; stability = null; uploaded = null; Busy(true); cancel = new CancellationTokenSource();
        BeginWorkloadMonitoring();
        try {
            stability = await Stability.Run(stressDuration.Value, new Progress<string>(s => status.Text = s), cancel.Token);
            status.Text = "Local report saved in this session. Stop reason: " + stability.stop_reason + ".";
            ShowMeasurements();
        } catch (Exception error) { status.Text = "Stability run could not finish: " + error.Message; }
        finally { cancel.Dispose(); cancel = null; Busy(false); }
    }
    /// <summary>
    /// Stores the current result locally; the returned path is kept and passed back on the next
    /// save of the same result. A failure is logged and added to the status text.
    /// </summary>
    void PersistLocalRun() {
        if (result is null) return;
        try { recoveryPath = LocalRuns.Save(result, recoveryPath); } catch (Exception error) { Diagnostics.Record("Local recovery save failed", error); status.Text += " Automatic local recovery could not be saved; use Save JSON before closing."; }
    }
    /// <summary>
    /// Loads a saved JSON result as the current result; stability, the upload URL and the stored
    /// path are cleared, so Post &amp; Compare is offered again.
    /// </summary>
    void RestoreLocalRun() {
        using var dialog = new OpenFileDialog { Filter = "RenreTra JSON result|*.json", InitialDirectory = Directory.Exists(LocalRuns.Folder) ? LocalRuns.Folder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try {
            var restored = LocalRuns.Read(dialog.FileName); result = restored; stability = null; uploaded = null; recoveryPath = null;
            // Busy(false) is called to re-enable Save and Details for the reopened result.
            title.Text = restored.title; category.SelectedItem = restored.category; ShowMeasurements(); Busy(false);
            status.Text = "Local run reopened. Imported JSON is not authenticated hardware evidence; upload remains private and subject to server checks.";
        } catch (Exception error) { MessageBox.Show(this, error.Message, "Could not open this result", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Saves whichever report exists, choosing the file name by type; the stability report takes
    /// precedence when both exist.
    /// </summary>
    void Save() {
        if (result is null && stability is null) return;
        using var dialog = new SaveFileDialog { Filter = "RenreTra JSON report|*.json", FileName = stability is null ? "renretra-result.json" : "renretra-stability.json" };
        if (dialog.ShowDialog(this) == DialogResult.OK) { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize((object?)stability ?? result, new JsonSerializerOptions { WriteIndented = true })); status.Text = "Local JSON report saved."; }
    }
    /// <summary>
    /// Shows the upload dialog using the form's own title and category controls; they are removed
    /// again before the using block disposes the dialog, which would otherwise dispose them with
    /// it.
    /// </summary>
    bool ReviewUpload(bool qa = false) {
        using var dialog = new Form { Text = "Post a private result", Size = new Size(560, 400), StartPosition = FormStartPosition.CenterParent, BackColor = Palette.Background, ForeColor = Palette.Text, Font = Palette.Font(10), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var panel = Palette.Grid(6, 52, 32, 40, 32, 40, -100); panel.Padding = new Padding(24); dialog.Controls.Add(panel);
        panel.Controls.Add(Palette.Label("Connect in your browser. Measurements, component/BIOS/driver details, observed clocks and sensors, and any memory-check reports upload privately.", 10, Palette.Muted));
        panel.Controls.Add(Palette.Label("Result title", 10)); title.Dock = DockStyle.Fill; panel.Controls.Add(title);
        panel.Controls.Add(Palette.Label("System type", 10)); category.Dock = DockStyle.Fill; panel.Controls.Add(category);
        var ok = new BenchButton { Text = "Continue to browser", Primary = true, Dock = DockStyle.Bottom, DialogResult = DialogResult.OK }; panel.Controls.Add(ok); dialog.AcceptButton = ok;
        // In QA mode the dialog saves a screenshot of itself and cancels, so no upload starts.
        if (qa) dialog.Shown += (_, _) => { using var bmp = new Bitmap(dialog.Width, dialog.Height); Compat.DrawToBitmap(dialog, bmp, new Rectangle(Point.Empty, dialog.Size)); bmp.Save("ui-review/10-upload-review.png"); dialog.DialogResult = DialogResult.Cancel; };
        var accepted = dialog.ShowDialog(this) == DialogResult.OK;
        panel.Controls.Remove(title); panel.Controls.Remove(category); return accepted;
    }
    /// <summary>
    /// Device connection upload: create a connection, let the user approve its code in the browser,
    /// poll until approved, then post the result with the connection secret as a bearer token.
    /// </summary>
    async Task Upload() {
        if (result is null) return;
        if (!ReviewUpload()) return;
        // The token ends the whole flow after 10 minutes, including polling; each HTTP request
        // also has its own 30-second timeout.
        Busy(true); cancel = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try {
            var ct = cancel.Token; using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var createResponse = await client.PostAsync(new Uri(ResultsSite, "/api/device"), null, ct);
            createResponse.EnsureSuccessStatusCode();
            var createJson = await createResponse.Content.ReadAsStringAsync(ct); using var connection = JsonDocument.Parse(createJson);
            var connectionRoot = connection.RootElement; var id = connectionRoot.GetProperty("id").GetString()!; var secret = connectionRoot.GetProperty("secret").GetString()!; var verificationUrl = connectionRoot.GetProperty("verification_url").GetString()!; var code = connectionRoot.GetProperty("code").GetString()!;
            // The browser is opened only for an absolute address with the site's scheme and host;
            // anything else ends the upload with an error.
            if (!OnSite(verificationUrl)) throw new InvalidOperationException("Unexpected connection address.");
            status.Text = "Connection code: " + code + " · Register or log in in your browser, then confirm this code. Stop cancels."; Open(verificationUrl);
            // Polls every 5 seconds until the status is approved; any other status keeps waiting,
            // and a failed HTTP status throws and ends the upload.
            while (true) { await Task.Delay(5000, ct); using var pollBody = new StringContent(JsonSerializer.Serialize(new { secret }), Encoding.UTF8, "application/json"); using var pollResponse = await client.PostAsync(new Uri(ResultsSite, "/api/device/" + id), pollBody, ct); pollResponse.EnsureSuccessStatusCode(); using var poll = JsonDocument.Parse(await pollResponse.Content.ReadAsStringAsync(ct)); if (poll.RootElement.GetProperty("status").GetString() == "approved") break; }
            // Title and category are written into the result and stored locally before sending, so
            // the local copy matches what is uploaded.
            result.title = title.Text; result.category = category.Text; PersistLocalRun(); client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            using var content = new StringContent(JsonSerializer.Serialize(result), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(new Uri(ResultsSite, "/api/runs"), content, ct);
            // A rejected upload leaves uploaded null, so the primary button still offers Post &
            // Compare.
            if (!response.IsSuccessStatusCode) { status.Text = $"Upload not accepted ({(int)response.StatusCode}). Your local result is still available."; return; }
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var url = json.RootElement.GetProperty("url").GetString()!;
            // The returned page opens only when it has the site's scheme and host; the URL is
            // remembered either way, and View & Compare opens it under the same check.
            if (OnSite(url)) Open(url);
            uploaded = url;
            status.Text = "Uploaded privately. Choose Publish on the website to make it searchable.";
        } catch (OperationCanceledException) { status.Text = "Connection stopped or expired. Check your workbench if an upload was already in progress. Your local result is still available."; } catch (Exception error) { status.Text = "Upload could not finish: " + error.Message + " Your local result is still available."; }
        finally { Busy(false); SelectView(current); cancel.Dispose(); cancel = null; }
    }
    /// <summary>The results website; the RENRETRA_RESULTS_SITE setting points the app at another address.</summary>
    static Uri ResultsSite => new(Environment.GetEnvironmentVariable("RENRETRA_RESULTS_SITE") ?? "https://results.example");
    /// <summary>True for an absolute address with the results website's scheme and host.</summary>
    static bool OnSite(string url) => Uri.TryCreate(url, UriKind.Absolute, out var address) && address.Scheme == ResultsSite.Scheme && address.Host == ResultsSite.Host;
    /// <summary>
    /// Shell execution hands the URL to the default browser.
    /// </summary>
    static void Open(string url) => Process.Start(Compat.Browser(url));
    /// <summary>
    /// Walks the main pages, hardware tabs, tool windows and a real CPU/RAM run, saving screenshots
    /// to ui-review and throwing on any clipped control or missing result.
    /// </summary>
    async Task UiQa() {
        Directory.CreateDirectory("ui-review");
        // The graphics option must be checked by default, otherwise the sequence fails at once.
        if (!graphics.Checked) throw new Exception("GPU benchmark must be enabled by default");
        await StartMonitor();
        hardware.Text = "Hardware identification is read locally. QA screenshots below use actual runner measurements, not reference scores.";
        ClientSize = new Size(980, 700); SelectView(0); Shot("01-benchmark-desktop");
        SelectView(1); Shot("02-stability-desktop"); SelectView(2); Shot("03-results-empty");
        SelectView(3); RenderHardware(); Shot("11-hardware-cpu");
        selectedHardware = "GPU"; RenderHardware(); Shot("12-hardware-gpu");
        selectedHardware = "Memory"; RenderHardware(); Shot("13-hardware-memory");
        selectedHardware = "Sensors"; RenderHardware(); Shot("14-hardware-sensors");
        ClientSize = new Size(740, 540); SelectView(0); Shot("04-benchmark-small");
        SelectView(1); Shot("05-stability-small");
        SelectView(3); selectedHardware = "CPU"; RenderHardware(); Shot("16-hardware-small");
        ClientSize = new Size(980, 700); SelectView(0); Busy(true);
        status.Text = "Measuring CPU throughput… Stop remains available. Hardware tabs stay available."; Shot("06-busy"); Busy(false);
        // Graphics is turned off so only CPU/RAM runs; Run is started without awaiting, and after
        // 1.5 s the window must be on the CPU hardware tab and busy.
        graphics.Checked = false;
        var measured = Run();
        await Task.Delay(1500);
        if (current != 3 || selectedHardware != "CPU" || !busy) throw new Exception("Benchmark did not open live CPU monitoring");
        RenderHardware(); Shot("15-hardware-during-run"); SelectView(0);
        await measured;
        if (result is null) throw new Exception("Native benchmark produced no result");
        result.title = "Private native UI QA measurement";
        File.WriteAllText("ui-review/actual-run.json", JsonSerializer.Serialize(result));
        ShowMeasurements();
        // The primary action must read Post & Compare and its text plus 20 px of padding must fit
        // the button width.
        if (start.Text != "Post & Compare →" || TextRenderer.MeasureText(start.Text, start.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width + 20 > start.Width)
            throw new Exception("Post & Compare action is missing or clipped");
        Busy(false);
        status.Text = "Native QA: actual runner measurements. Not a physical hardware validation."; Shot("07-results-measured");
        ClientSize = new Size(740, 540); Shot("08-results-small");
        ReviewUpload(true);
        // Enlarges every font by 25% to check that layouts survive larger text.
        Scale(this);
        ClientSize = new Size(900, 620); Shot("09-text-scale-stress");
        using (var sensors = new SensorSetup()) { sensors.Show(this); sensors.PerformLayout(); sensors.Update(); Application.DoEvents(); using (var bitmap = new Bitmap(sensors.Width, sensors.Height)) { Compat.DrawToBitmap(sensors, bitmap, new Rectangle(Point.Empty, sensors.Size)); bitmap.Save("ui-review/17-sensor-access.png"); sensors.Close(); } }
        Tool(new StorageWindow(), "18-storage-desktop", new Size(780, 620));
        Tool(new StorageWindow(), "19-storage-small", new Size(640, 480));
        Tool(new MemoryCheckWindow(_ => { }), "20-memory-desktop", new Size(780, 620));
        Tool(new MemoryCheckWindow(_ => { }), "21-memory-small", new Size(640, 480));
        File.Copy("ui-review/01-benchmark-desktop.png", "renretra-ui.png", true);
        File.WriteAllText("ui-qa-passed.txt", "Ten native UI states captured; fixed action containment verified. " + DateTime.UtcNow.ToString("O"));
    }
    /// <summary>
    /// Pumps layout and pending messages before drawing so the screenshot matches the current
    /// state, then checks that controls are contained.
    /// </summary>
    void Shot(string name) {
        PerformLayout(); Update(); Application.DoEvents();
        using var bitmap = new Bitmap(Width, Height);
        Compat.DrawToBitmap(this, bitmap, new Rectangle(Point.Empty, Size));
        bitmap.Save("ui-review/" + name + ".png");
        // Fail rather than silently accepting any control that would be clipped or left outside the visible client area.
        var measurableControls = new List<Control> { start, stop, save, detail, demo };
        // Besides the action buttons, each page adds its own inputs or summary values to the
        // containment check.
        if (current == 0) measurableControls.AddRange([graphics, sustained]);
        if (current == 1) measurableControls.Add(stressDuration);
        if (current == 3) measurableControls.AddRange(criticalValues);
        foreach (var control in measurableControls) {
            var controlBounds = control.RectangleToScreen(control.ClientRectangle);
            // Every ancestor's client area must fully contain the control; one partly hidden edge
            // throws.
            for (var parent = control.Parent; parent is not null; parent = parent.Parent) if (!parent.RectangleToScreen(parent.ClientRectangle).Contains(controlBounds)) throw new Exception("Control clipped in " + name + ": " + control.GetType().Name + " " + control.Text);
        }
        foreach (var button in new[] { start, stop, save, detail, demo }) {
            var actionOrigin = PointToClient(button.PointToScreen(Point.Empty));
            // Each action button must be at least 25 px high and lie within the client area's
            // bottom and right edges.
            if (button.Height < 25 || actionOrigin.Y < 0 || actionOrigin.Y + button.Height > ClientSize.Height || actionOrigin.X + button.Width > ClientSize.Width)
                throw new Exception("Action clipped: " + button.Text);
        }
    }
    /// <summary>
    /// Recursively sets every child's font to 1.25 times its size, keeping the style: 10 pt becomes
    /// 12.5 pt.
    /// </summary>
    internal static void Scale(Control parent) {
        foreach (Control control in parent.Controls) { control.Font = Palette.Font(control.Font.Size * 1.25f, control.Font.Style); Scale(control); }
    }
    /// <summary>
    /// Shows a tool window at the given client size, checks containment, saves a screenshot and
    /// closes it; using disposes the window afterwards.
    /// </summary>
    void Tool(Form tool, string name, Size size) { using (tool) { tool.Show(this); tool.ClientSize = size; tool.PerformLayout(); tool.Update(); Application.DoEvents(); CheckContainment(tool, name); using var bitmap = new Bitmap(tool.Width, tool.Height); Compat.DrawToBitmap(tool, bitmap, new Rectangle(Point.Empty, tool.Size)); bitmap.Save("ui-review/" + name + ".png"); tool.Close(); } }
    /// <summary>
    /// Recursively checks buttons, combo boxes and text boxes only: each must lie fully inside
    /// every ancestor's client area.
    /// </summary>
    static void CheckContainment(Control parent, string name) {
        foreach (Control control in parent.Controls) {
            if (control is ButtonBase or ComboBox or TextBoxBase) { var bounds = control.RectangleToScreen(control.ClientRectangle); for (var owner = control.Parent; owner is not null; owner = owner.Parent) if (!owner.RectangleToScreen(owner.ClientRectangle).Contains(bounds)) throw new Exception("Tool control clipped: " + name + " / " + control.Text); }
            CheckContainment(control, name);
        }
    }
}
