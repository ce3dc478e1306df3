/*
 * Stand-in for LibreHardwareMonitor.Hardware, which no registry serves: a Computer whose hardware
 * nodes read this machine's real sensors on each Update, from /proc/cpuinfo (core clocks),
 * /proc/stat (CPU load), /proc/meminfo (memory load and use) and /sys/class/hwmon (temperatures,
 * fans and voltages where a chip exposes them). Only the members RenreTra calls are here.
 */
using RenreTra.Stubs;

namespace LibreHardwareMonitor.Hardware;

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput }

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network }

public sealed class Identifier
{
    private readonly string path;
    public Identifier(params string[] parts) => path = "/" + string.Join("/", parts);
    public override string ToString() => path;
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    Identifier Identifier { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

internal sealed class Sensor : ISensor
{
    public Sensor(string name, SensorType type, float? value, Identifier identifier) { Name = name; SensorType = type; Value = value; Identifier = identifier; }
    public string Name { get; }
    public SensorType SensorType { get; }
    public float? Value { get; }
    public Identifier Identifier { get; }
}

/// <summary>A hardware node whose sensors are read anew by its reader on every Update.</summary>
internal sealed class Hardware : IHardware
{
    private readonly Func<List<ISensor>> read;
    public Hardware(string name, HardwareType type, Func<List<ISensor>> read) { Name = name; HardwareType = type; this.read = read; }
    public string Name { get; }
    public HardwareType HardwareType { get; }
    public ISensor[] Sensors { get; private set; } = Array.Empty<ISensor>();
    /// <summary>
    /// SubHardware is always empty here. LibreHardwareMonitor lists Super I/O chips as sub-hardware
    /// of the motherboard, while this stub adds hwmon chips as motherboard nodes of their own.
    /// </summary>
    public IHardware[] SubHardware => Array.Empty<IHardware>();
    /// <summary>
    /// Each Update builds new Sensor objects, so a sensor reference kept from before still shows
    /// the old value. LibreHardwareMonitor keeps its sensor objects and changes their Value in
    /// place.
    /// </summary>
    public void Update() => Sensors = read().ToArray();
}

public sealed class Computer
{
    /// <summary>
    /// These flags count only when Open runs. In LibreHardwareMonitor, changing one on an open
    /// Computer adds or removes that hardware at once.
    /// </summary>
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

    /// <summary>CPU times at the previous update, so load covers the time between two updates.</summary>
    private Dictionary<string, (long Busy, long Total)> lastTimes = new();
    private static readonly string[] CpuChips = { "coretemp", "k10temp", "zenpower", "cpu_thermal" };
    private static readonly string[] GpuChips = { "amdgpu", "nouveau", "radeon", "i915", "xe" };

    public void Open()
    {
        var list = new List<IHardware>();
        if (IsCpuEnabled) list.Add(new Hardware(LinuxHost.CpuField("model name") ?? "Processor", HardwareType.Cpu, ReadCpu));
        if (IsMemoryEnabled) list.Add(new Hardware("Generic Memory", HardwareType.Memory, ReadMemory));
        if (IsGpuEnabled)
            foreach (var (folder, name) in LinuxHost.Hwmon().Where(h => GpuChips.Contains(h.Name)))
                list.Add(new Hardware(name, name is "amdgpu" or "radeon" ? HardwareType.GpuAmd : name == "nouveau" ? HardwareType.GpuNvidia : HardwareType.GpuIntel, () => ReadChip(folder, "gpu", "GPU ")));
        if (IsMotherboardEnabled)
            foreach (var (folder, name) in LinuxHost.Hwmon().Where(h => !CpuChips.Contains(h.Name) && !GpuChips.Contains(h.Name)))
                list.Add(new Hardware(LinuxHost.Dmi("board_name") is string board ? board + " · " + name : name, HardwareType.Motherboard, () => ReadChip(folder, "lpc", "")));
        Hardware = list;
    }

    public void Close() => Hardware = new List<IHardware>();

    private List<ISensor> ReadCpu()
    {
        var sensors = new List<ISensor>();
        var blocks = LinuxHost.CpuInfo();
        // One clock per physical core: the first logical processor of each core id stands for it.
        var cores = blocks.GroupBy(b => (b.TryGetValue("physical id", out var p) ? p : "0") + "/" + (b.TryGetValue("core id", out var c) ? c : b["processor"])).ToList();
        for (int i = 0; i < cores.Count; i++)
        {
            var cpu = cores[i].First()["processor"];
            float? mhz = LinuxHost.Number($"/sys/devices/system/cpu/cpu{cpu}/cpufreq/scaling_cur_freq") is long khz ? khz / 1000f
                : float.TryParse(cores[i].First().TryGetValue("cpu MHz", out var text) ? text : null, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
            sensors.Add(new Sensor($"Core #{i + 1}", SensorType.Clock, mhz, new Identifier("cpu", "0", "clock", (i + 1).ToString())));
        }
        var times = LinuxHost.CpuTimes();
        foreach (var pair in times)
        {
            var (busy, total) = pair.Value;
            if (lastTimes.TryGetValue(pair.Key, out var last) && total > last.Total) { busy -= last.Busy; total -= last.Total; }
            float? load = total > 0 ? 100f * busy / total : null;
            var name = pair.Key == "cpu" ? "CPU Total" : "CPU Core #" + (int.Parse(pair.Key.Substring(3)) + 1);
            sensors.Add(new Sensor(name, SensorType.Load, load, new Identifier("cpu", "0", "load", pair.Key == "cpu" ? "0" : (int.Parse(pair.Key.Substring(3)) + 1).ToString())));
        }
        lastTimes = times;
        foreach (var (folder, _) in LinuxHost.Hwmon().Where(h => CpuChips.Contains(h.Name)))
            sensors.AddRange(ReadChip(folder, "cpu", "CPU ").Where(s => s.SensorType == SensorType.Temperature));
        return sensors;
    }

    private static List<ISensor> ReadMemory()
    {
        var info = LinuxHost.MemInfo();
        var sensors = new List<ISensor>();
        void Add(string prefix, string totalKey, string freeKey, string id)
        {
            if (!info.TryGetValue(totalKey, out var total) || !info.TryGetValue(freeKey, out var free) || total <= 0) return;
            sensors.Add(new Sensor(prefix + "Memory Used", SensorType.Data, (total - free) / 1073741824f, new Identifier("ram", "data", id + "0")));
            sensors.Add(new Sensor(prefix + "Memory Available", SensorType.Data, free / 1073741824f, new Identifier("ram", "data", id + "1")));
            sensors.Add(new Sensor(prefix + "Memory", SensorType.Load, 100f * (total - free) / total, new Identifier("ram", "load", id + "0")));
        }
        Add("", "MemTotal", "MemAvailable", "");
        Add("Virtual ", "SwapTotal", "SwapFree", "v");
        return sensors;
    }

    /// <summary>Temperatures (m°C), fans (RPM), voltages (mV) and GPU clocks (Hz) of one hwmon chip.</summary>
    private static List<ISensor> ReadChip(string folder, string kind, string prefix)
    {
        var sensors = new List<ISensor>();
        string chip = Path.GetFileName(folder);
        void Add(string file, SensorType type, float scale, string suffix)
        {
            foreach (var (label, raw) in LinuxHost.HwmonInputs(folder, file))
                sensors.Add(new Sensor(prefix + (kind == "gpu" ? "Core " : "") + label + suffix, type, raw / scale, new Identifier(kind, chip, type.ToString().ToLowerInvariant(), label)));
        }
        Add("temp", SensorType.Temperature, 1000f, "");
        Add("fan", SensorType.Fan, 1f, "");
        Add("in", SensorType.Voltage, 1000f, "");
        Add("freq", SensorType.Clock, 1e6f, "");
        if (kind == "gpu" && LinuxHost.Number(Path.Combine(folder, "device", "gpu_busy_percent")) is long busy)
            sensors.Add(new Sensor("GPU Core", SensorType.Load, busy, new Identifier(kind, chip, "load", "0")));
        return sensors;
    }
}
