/*
 * Stand-in support: reads this machine's real facts from /proc and /sys for the replacements of
 * WMI, LibreHardwareMonitor and System.Runtime.Intrinsics. A missing file gives null or nothing,
 * so an absent source stays absent.
 */
namespace RenreTra.Stubs;

internal static class LinuxHost
{
    public static string? Text(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
    }

    /// <summary>Read through a stream, since sysfs may report a binary file's length as 0.</summary>
    public static byte[]? Bytes(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
        catch { return null; }
    }

    public static long? Number(string path) => long.TryParse(Text(path), out var value) ? value : null;

    /// <summary>One dictionary per "processor" block of /proc/cpuinfo.</summary>
    public static List<Dictionary<string, string>> CpuInfo()
    {
        var blocks = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>();
        foreach (var line in (Text("/proc/cpuinfo") ?? "").Split('\n').Append(""))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) { if (current.Count > 0) blocks.Add(current); current = new(); continue; }
            current[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }
        return blocks;
    }

    public static string? CpuField(string name) => CpuInfo().Select(b => b.TryGetValue(name, out var v) ? v : null).FirstOrDefault(v => v != null);

    public static bool HasCpuFlag(string flag) => (CpuField("flags") ?? "").Split(' ').Contains(flag);

    /// <summary>Values of /proc/meminfo in bytes.</summary>
    public static Dictionary<string, long> MemInfo()
    {
        var result = new Dictionary<string, long>();
        foreach (var line in (Text("/proc/meminfo") ?? "").Split('\n'))
        {
            var parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && long.TryParse(parts[1], out var kb)) result[parts[0]] = kb * 1024;
        }
        return result;
    }

    /// <summary>Busy and total jiffies per line of /proc/stat ("cpu", "cpu0", …).</summary>
    public static Dictionary<string, (long Busy, long Total)> CpuTimes()
    {
        var result = new Dictionary<string, (long, long)>();
        foreach (var line in (Text("/proc/stat") ?? "").Split('\n').Where(l => l.StartsWith("cpu")))
        {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var values = parts.Skip(1).Select(long.Parse).ToArray();
            long idle = values[3] + (values.Length > 4 ? values[4] : 0);
            result[parts[0]] = (values.Sum() - idle, values.Sum());
        }
        return result;
    }

    /// <summary>hwmon chips: (folder, chip name).</summary>
    public static IEnumerable<(string Folder, string Name)> Hwmon()
    {
        const string root = "/sys/class/hwmon";
        if (!Directory.Exists(root)) yield break;
        foreach (var folder in Directory.GetDirectories(root).OrderBy(f => f))
            yield return (folder, Text(Path.Combine(folder, "name")) ?? Path.GetFileName(folder));
    }

    /// <summary>Files such as temp1_input in a hwmon folder with their labels.</summary>
    public static IEnumerable<(string Label, long Raw)> HwmonInputs(string folder, string prefix)
    {
        foreach (var file in Directory.GetFiles(folder, prefix + "*_input").OrderBy(f => f))
        {
            var value = Number(file);
            if (value == null) continue;
            var stem = Path.GetFileName(file).Replace("_input", "");
            yield return (Text(Path.Combine(folder, stem + "_label")) ?? stem, value.Value);
        }
    }

    public static string? Dmi(string name) => Text("/sys/class/dmi/id/" + name);
}
