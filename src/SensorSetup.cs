/*
 * The "Sensor access" dialog: starts or stops the sensor helper that SensorBridge talks to and
 * shows its status.
 */
namespace RenreTra;

/// <summary>
/// The dialog holds no helper state of its own: every action goes through SensorBridge, and the
/// label mirrors its Status.
/// </summary>
internal sealed class SensorSetup : Form
{
    private readonly Label state = Palette.Label("", 10f, Palette.Accent);

    public SensorSetup()
    {
        Text = "RenreTra.app · Sensor access";
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = Palette.Font(10f);
        Size = new Size(620, 340);
        StartPosition = FormStartPosition.CenterParent;
        // Rows from top to bottom are a 42 px title, the explanation taking all remaining height,
        // a 40 px status and 48 px of buttons. With one column, each added control takes the next
        // row.
        var grid = Palette.Grid(4, 42f, -100f, 40f, 48f);
        grid.Padding = new Padding(24);
        Controls.Add(grid);
        grid.Controls.Add(Palette.Label("Sensor access", 20f, null, FontStyle.Bold));
        grid.Controls.Add(Palette.Label("A separate helper process reads the hardware sensors and hands them to this window over a private pipe. It ends when you stop it or close RenreTra. Sensors are read, never written.", 10f, Palette.Muted));
        grid.Controls.Add(state);
        var start = new BenchButton { Text = "Start helper", Primary = true, Width = 150 };
        var stop = new BenchButton { Text = "Stop helper", Width = 130 };
        var close = new BenchButton { Text = "Close", Width = 100 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        buttons.Controls.AddRange(new Control[] { start, stop, close });
        grid.Controls.Add(buttons);
        start.Click += (_, _) =>
        {
            try { SensorBridge.Start(); }
            catch (Exception error) { Diagnostics.ShowError("The sensor helper could not start", error, this); }
            // This runs whether or not Start threw, so the label shows the latest Status.
            Refresh(null, EventArgs.Empty);
        };
        stop.Click += (_, _) => { SensorBridge.Stop(); Refresh(null, EventArgs.Empty); };
        close.Click += (_, _) => Close();
        // The status label is refreshed only on load and after a button click; nothing updates it
        // if the helper exits by itself.
        Load += Refresh;
    }

    private void Refresh(object? sender, EventArgs e) => state.Text = SensorBridge.Status;
}
