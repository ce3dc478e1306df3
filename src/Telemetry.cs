/*
 * Reads sensor values through one LibreHardwareMonitor Computer that all Telemetry instances
 * share; the first constructor opens it and the last Dispose closes it. Read walks each hardware
 * node and its sub-hardware, turning every sensor into a SensorReading with a unit, and KnownValue
 * nulls impossible values. WithWindowsClocks then adds OS-reported clocks when no direct core
 * clock has a value. Sample reduces one Read to a peak temperature and an average core clock.
 */
#nullable disable
using LibreHardwareMonitor.Hardware;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace RenreTra;

public sealed class Telemetry : IDisposable
{
    /// <summary>
    /// Constructor, Read and Dispose all lock this, so updates never overlap opening or closing the
    /// shared computer.
    /// </summary>
    private static readonly object gate = new();
    private static Computer computer;
    /// <summary>
    /// Counts live instances using the shared computer; Dispose closes it when this reaches zero.
    /// </summary>
    private static int users;
    private bool disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPowerInformation
    {
        public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState;
    }

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint CallNtPowerInformation(int level, nint input, uint inputLength,
        [Out] ProcessorPowerInformation[] output, uint outputLength);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetActiveProcessorCount(ushort group);
    public string Status { get; private set; } = "Unavailable";

    public Telemetry()
    {
        lock (gate)
        {
            try
            {
                if (computer == null)
                {
                    computer = new Computer
                    {
                        IsCpuEnabled = true,
                        IsGpuEnabled = true,
                        IsMemoryEnabled = true,
                        IsMotherboardEnabled = true
                    };
                    computer.Open();
                }
                users++;
                Status = "Read-only sensors; availability depends on hardware and drivers";
            }
            catch
            {
                // On failure the shared computer is cleared and users is not incremented, so Read
                // returns OS clocks only.
                try { computer?.Close(); } catch { }
                computer = null;
                Status = "Unavailable; sensor access failed";
            }
        }
    }

    public List<SensorReading> Read()
    {
        // When this source yields readings, they replace local polling but still get the OS clock
        // fallback.
        var privileged = SensorBridge.Current;
        if (privileged != null)
            return WithWindowsClocks(new List<SensorReading>(privileged));
        lock (gate)
        {
            var data = new List<SensorReading>();
            void Walk(IHardware hardware)
            {
                hardware.Update();
                foreach (var sensor in hardware.Sensors)
                {
                    double? value = sensor.Value.HasValue && float.IsFinite(sensor.Value.Value)
                        ? (double)sensor.Value.Value : null;
                    value = KnownValue(sensor.SensorType, value);
                    data.Add(new SensorReading(sensor.Identifier.ToString(), hardware.Name,
                        hardware.HardwareType.ToString(), sensor.Name, sensor.SensorType.ToString(),
                        value, Unit(sensor.SensorType)));
                }
                foreach (var child in hardware.SubHardware)
                    Walk(child);
            }

            // A disposed instance returns an empty list, with no OS clocks added.
            if (disposed)
                return data;
            if (computer == null)
                return WithWindowsClocks(data);
            // A failure partway through keeps the readings already gathered and only changes
            // Status.
            try { foreach (var item in computer.Hardware) Walk(item); }
            catch { Status = "Some sensors could not be read"; }
            return WithWindowsClocks(data);
        }
    }

    internal static List<SensorReading> WithWindowsClocks(List<SensorReading> data)
    {
        // A valued CPU clock whose name contains "core" in any case means direct clocks exist, so
        // the fallback is skipped.
        if (data.Any(s => s.Group == "Cpu" && s.Kind == "Clock"
               && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) && s.Value.HasValue))
            return data;
        try
        {
            // ushort.MaxValue counts processors across all groups. A result of 0 falls back to
            // Environment.ProcessorCount, and the count is clamped to 1–4096; for example, 0 with
            // 16 logical processors gives 16 entries.
            uint raw = GetActiveProcessorCount(ushort.MaxValue);
            int count = Math.Clamp(raw > 0 ? (int)raw : Environment.ProcessorCount, 1, 4096);
            var infos = new ProcessorPowerInformation[count];
            uint size = (uint)Marshal.SizeOf<ProcessorPowerInformation>() * (uint)count;
            // A nonzero status means the query failed, so the list is returned unchanged.
            if (CallNtPowerInformation(11, nint.Zero, 0, infos, size) != 0)
                return data;
            var seen = new HashSet<uint>();
            foreach (var info in infos)
            {
                // Skips clocks of 0 MHz or above 20,000 MHz and repeated processor numbers.
                if (info.CurrentMhz == 0 || info.CurrentMhz > 20_000 || !seen.Add(info.Number))
                    continue;
                // These names contain no "Core", so they neither satisfy the check above nor enter
                // Sample's core-clock average; SelfTest enforces this.
                data.Add(new SensorReading($"windows-power/{info.Number}",
                    "Windows processor power information", "Cpu",
                    $"Logical CPU #{info.Number} · OS-reported clock", "Clock",
                    info.CurrentMhz, "MHz"));
            }
        }
        catch { }
        return data;
    }

    public (double? temperatureC, double? clockMHz) Sample()
    {
        var cpu = Read().Where(s => s.Group == "Cpu" && s.Value.HasValue).ToList();
        var temp = cpu.Where(s => s.Kind == "Temperature").Select(s => s.Value.Value).ToList();
        var clocks = cpu.Where(s => s.Kind == "Clock" && s.Name.Contains("Core"))
            .Select(s => s.Value.Value).ToList();
        // Temperatures 55 and 70 with core clocks 3000 and 4000 give (70, 3500); each part is null
        // when there are no matching readings.
        return (temp.Count > 0 ? temp.Max() : null,
            clocks.Count > 0 ? clocks.Average() : null);
    }

    internal static double? KnownValue(SensorType kind, double? value)
    {
        // Non-finite values become null for every kind, and zero or negative values become null
        // for temperature and clock, while a Load of 0 stays 0.
        if (!value.HasValue || !double.IsFinite(value.Value) ||
            (kind is SensorType.Temperature or SensorType.Clock) && value.Value <= 0)
            return null;
        return value;
    }

    public static void SelfTest()
    {
        if (KnownValue(SensorType.Clock, 0) != null ||
            KnownValue(SensorType.Temperature, 0) != null ||
            KnownValue(SensorType.Load, 0) != 0 ||
            KnownValue(SensorType.Temperature, 65) != 65)
            throw new Exception("Sensor validity contract failed");

        // Passing an empty list forces the OS query; an empty result passes, and the output goes
        // to os-clock-qa.json in the current directory.
        var live = WithWindowsClocks(new List<SensorReading>());
        if (live.Any(s => s.Value is not > 0 || s.Name.Contains("Core")))
            throw new Exception("OS clock fallback must remain separate from direct hardware core clocks");
        File.WriteAllText("os-clock-qa.json", JsonSerializer.Serialize(live));
    }

    /// <summary>
    /// Matches on the enum name; unlisted types get an empty unit.
    /// </summary>
    private static string Unit(SensorType type) => type.ToString() switch
    {
        "Temperature" => "°C", "Clock" => "MHz", "Level" or "Load" or "Control" => "%",
        "Power" => "W", "Voltage" => "V", "Fan" => "RPM", "Data" => "GB",
        "SmallData" => "MB", "Throughput" => "B/s", _ => ""
    };

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated calls on one instance decrement the shared count only once.
            if (disposed) return;
            disposed = true;
            if (computer == null || users <= 0) return;
            if (--users == 0)
            {
                try { computer.Close(); } catch { }
                computer = null;
            }
        }
    }
}
