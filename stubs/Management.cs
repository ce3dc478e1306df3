/*
 * Stand-in for System.Management (WMI), which throws under Mono: ManagementObjectSearcher answers
 * the WQL queries that RenreTra makes ("SELECT a,b FROM Win32_…") from this machine's /proc and
 * /sys. An unknown class or property throws ManagementException, as WMI does; a known property
 * with no source on this machine is null.
 */
using System.Collections;
using System.Text;
using RenreTra.Stubs;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public sealed class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> properties;
    internal ManagementObject(Dictionary<string, object?> properties) => this.properties = properties;
    public object? this[string name] => properties.TryGetValue(name, out var value) ? value : throw new ManagementException("Not found");
    public void Dispose() { }
}

/// <summary>
/// Only enumeration is offered; the System.Management collection also has Count and CopyTo.
/// </summary>
public sealed class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> items;
    internal ManagementObjectCollection(List<ManagementObject> items) => this.items = items;
    public IEnumerator GetEnumerator() => items.GetEnumerator();
    public void Dispose() { }
}

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string query;
    public ManagementObjectSearcher(string query) => this.query = query;

    public ManagementObjectCollection Get()
    {
        // The query is split on the exact text " FROM ", so a lower-case from, which WQL accepts,
        // fails here as an invalid query. A WHERE clause ends up inside the class name and fails
        // as an invalid class.
        var parts = query.Split(new[] { " FROM " }, StringSplitOptions.None);
        if (parts.Length != 2 || !parts[0].StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)) throw new ManagementException("Invalid query");
        // SELECT * is not expanded as it is in WMI: "*" is looked up as a property name and the
        // query throws.
        var wanted = parts[0].Substring(7).Split(',').Select(p => p.Trim()).ToArray();
        // ReleaseDate is the sysfs bios_date text as it stands, not the DMTF datetime string that
        // WMI gives.
        var instances = parts[1].Trim() switch
        {
            "Win32_Processor" => Processors(),
            "Win32_VideoController" => VideoControllers(),
            "Win32_ComputerSystem" => new List<Dictionary<string, object?>> { ComputerSystem() },
            "Win32_PhysicalMemory" => PhysicalMemory(),
            "Win32_BaseBoard" => Dmi(("Manufacturer", "board_vendor"), ("Product", "board_name"), ("Version", "board_version")),
            "Win32_BIOS" => Dmi(("Manufacturer", "bios_vendor"), ("SMBIOSBIOSVersion", "bios_version"), ("ReleaseDate", "bios_date")),
            _ => throw new ManagementException("Invalid class")
        };
        var result = new List<ManagementObject>();
        foreach (var instance in instances)
        {
            if (wanted.Any(w => !instance.ContainsKey(w))) throw new ManagementException("Invalid query");
            result.Add(new ManagementObject(wanted.ToDictionary(w => w, w => instance[w])));
        }
        return new ManagementObjectCollection(result);
    }

    public void Dispose() { }

    private static List<Dictionary<string, object?>> Processors()
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (var package in LinuxHost.CpuInfo().GroupBy(b => b.TryGetValue("physical id", out var id) ? id : "0"))
        {
            var first = package.First();
            string? Field(string name) => first.TryGetValue(name, out var v) ? v : null;
            var vendor = Field("vendor_id");
            var cpus = package.Select(b => b["processor"]).ToList();
            long? maxKhz = LinuxHost.Number($"/sys/devices/system/cpu/cpu{cpus[0]}/cpufreq/cpuinfo_max_freq");
            // SocketDesignation is always null here, where WMI gives the socket name.
            list.Add(new()
            {
                ["Name"] = Field("model name"),
                ["Manufacturer"] = vendor,
                ["Description"] = $"{(vendor == "GenuineIntel" ? "Intel64" : vendor == "AuthenticAMD" ? "AMD64" : Environment.Is64BitOperatingSystem ? "x64" : "x86")} Family {Field("cpu family")} Model {Field("model")} Stepping {Field("stepping")}",
                ["SocketDesignation"] = null,
                ["NumberOfCores"] = uint.TryParse(Field("cpu cores"), out var cores) ? cores : (uint)package.Select(b => b.TryGetValue("core id", out var c) ? c : b["processor"]).Distinct().Count(),
                ["NumberOfLogicalProcessors"] = (uint)cpus.Count,
                ["MaxClockSpeed"] = maxKhz is long khz ? (uint)(khz / 1000) : null,
                ["L2CacheSize"] = CacheKb(cpus, 2),
                ["L3CacheSize"] = CacheKb(cpus, 3),
                ["AddressWidth"] = (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32)
            });
        }
        return list;
    }

    /// <summary>Adds each distinct cache of that level once, keyed by the processors that share it.</summary>
    private static uint? CacheKb(List<string> cpus, int level)
    {
        var seen = new Dictionary<string, uint>();
        foreach (var cpu in cpus)
        {
            var root = $"/sys/devices/system/cpu/cpu{cpu}/cache";
            if (!Directory.Exists(root)) continue;
            foreach (var index in Directory.GetDirectories(root, "index*"))
            {
                if (LinuxHost.Number(Path.Combine(index, "level")) != level) continue;
                var size = LinuxHost.Text(Path.Combine(index, "size")) ?? "";
                if (uint.TryParse(size.TrimEnd('K'), out var kb)) seen[LinuxHost.Text(Path.Combine(index, "shared_cpu_list")) + "/" + LinuxHost.Text(Path.Combine(index, "type"))] = size.EndsWith("M") ? kb * 1024 : kb;
            }
        }
        return seen.Count > 0 ? (uint)seen.Values.Sum(v => v) : null;
    }

    private static List<Dictionary<string, object?>> VideoControllers()
    {
        var list = new List<Dictionary<string, object?>>();
        const string root = "/sys/class/drm";
        if (!Directory.Exists(root)) return list;
        foreach (var card in Directory.GetDirectories(root, "card*").Where(c => !Path.GetFileName(c).Contains('-')).OrderBy(c => c))
        {
            var device = Path.Combine(card, "device");
            var driver = (LinuxHost.Text(Path.Combine(device, "uevent")) ?? "").Split('\n').FirstOrDefault(l => l.StartsWith("DRIVER="))?.Substring(7);
            // VideoProcessor and DriverDate are always null, Status is always "OK", and
            // DriverVersion is the kernel module's version. WMI reports these from the Windows
            // driver and the device.
            list.Add(new()
            {
                ["Name"] = $"PCI display controller {LinuxHost.Text(Path.Combine(device, "vendor"))}:{LinuxHost.Text(Path.Combine(device, "device"))}" + (driver != null ? $" ({driver})" : ""),
                ["VideoProcessor"] = null,
                ["DriverVersion"] = driver != null ? LinuxHost.Text($"/sys/module/{driver}/version") : null,
                ["DriverDate"] = null,
                ["Status"] = "OK"
            });
        }
        return list;
    }

    /// <summary>
    /// One instance per installed module from the firmware's SMBIOS Memory Device structures
    /// (type 17), which Linux exposes as /sys/firmware/dmi/entries/17-N/raw: the formatted area
    /// followed by its string set. A field past the structure's length is null.
    /// </summary>
    private static List<Dictionary<string, object?>> PhysicalMemory()
    {
        var list = new List<Dictionary<string, object?>>();
        const string root = "/sys/firmware/dmi/entries";
        if (!Directory.Exists(root)) return list;
        foreach (var entry in Directory.GetDirectories(root, "17-*").OrderBy(e => int.TryParse(Path.GetFileName(e).Substring(3), out var n) ? n : 0))
        {
            var raw = LinuxHost.Bytes(Path.Combine(entry, "raw"));
            if (raw == null || raw.Length < 2 || raw[1] > raw.Length) continue;
            int length = raw[1];
            byte? Byte(int offset) => offset < length ? raw[offset] : null;
            ushort? Word(int offset) => offset + 2 <= length ? BitConverter.ToUInt16(raw, offset) : null;
            var strings = new List<string>();
            for (int i = length; i < raw.Length && raw[i] != 0;)
            {
                int end = Array.IndexOf(raw, (byte)0, i);
                if (end < 0) end = raw.Length;
                strings.Add(Encoding.ASCII.GetString(raw, i, end - i));
                i = end + 1;
            }
            string? Text(int offset) => Byte(offset) is byte n && n > 0 && n <= strings.Count ? strings[n - 1] : null;

            // Size: 0 is an empty slot, 0xFFFF unknown, 0x7FFF "see Extended Size" (MB in bits
            // 30:0 at 0x1C); otherwise bits 14:0 count MB, or KB when bit 15 is set.
            int size = Word(0x0C) ?? 0;
            if (size == 0) continue;
            ulong? capacity = size == 0xFFFF ? null
                : size == 0x7FFF ? (0x1C + 4 <= length ? (ulong)(BitConverter.ToUInt32(raw, 0x1C) & 0x7FFFFFFF) << 20 : null)
                : (ulong)(size & 0x7FFF) << ((size & 0x8000) != 0 ? 10 : 20);
            list.Add(new()
            {
                ["DeviceLocator"] = Text(0x10),
                ["BankLabel"] = Text(0x11),
                ["Manufacturer"] = Text(0x17),
                ["PartNumber"] = Text(0x1A),
                ["Capacity"] = capacity,
                ["Speed"] = (uint?)Word(0x15),
                ["ConfiguredClockSpeed"] = (uint?)Word(0x20),
                ["DataWidth"] = Word(0x0A),
                ["TotalWidth"] = Word(0x08),
                ["SMBIOSMemoryType"] = (uint?)Byte(0x12)
            });
        }
        return list;
    }

    private static Dictionary<string, object?> ComputerSystem() => new()
    {
        ["TotalPhysicalMemory"] = LinuxHost.MemInfo().TryGetValue("MemTotal", out var total) ? (ulong)total : null,
        ["Model"] = LinuxHost.Dmi("product_name"),
        ["Manufacturer"] = LinuxHost.Dmi("sys_vendor")
    };

    /// <summary>One instance when the firmware tables are exposed under /sys/class/dmi/id, else none.</summary>
    private static List<Dictionary<string, object?>> Dmi(params (string Property, string File)[] map)
    {
        var values = map.ToDictionary(m => m.Property, m => (object?)LinuxHost.Dmi(m.File));
        return values.Values.Any(v => v != null) ? new() { values } : new();
    }
}
