/*
 * Builds a flat inventory of hardware facts as HardwareField rows and turns raw field names and
 * values into display text. Read queries WMI classes through a local helper that emits one row per
 * property per instance. It then adds per-adapter rows from DXGI, a fixed memory-controller row
 * and the x86 instruction sets the runtime reports. A WMI class or DXGI that fails adds a single
 * "Availability: Unavailable" row instead of throwing. Label maps WMI property names to readable
 * names, and Describe adds units and caveats to selected values.
 */
using System.Management;
using System.Text.Json.Serialization;
using System.Runtime.Intrinsics.X86;
using Vortice.DXGI;

namespace RenreTra;

/// <summary>Factual, unintrusive inventory: no identifiers or measurements are invented.</summary>
public record HardwareField(
    [property: JsonPropertyName("tab")] string Tab,
    [property: JsonPropertyName("component")] string Component,
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("source")] string Source);

public static class HardwareInfo
{
    /// <summary>
    /// Rows come out in call order: WMI CPU, GPU, memory, board and BIOS, then DXGI adapters, the
    /// memory-controller row and the instruction sets.
    /// </summary>
    public static List<HardwareField> Read()
    {
        var result = new List<HardwareField>();
        void Query(string tab, string table, string[] fields)
        {
            // A failure partway through a table adds the Availability row, and rows already added
            // for that table stay.
            try
            {
                // All values are fixed query fragments; device/user input never reaches this SQL.
                using var searcher = new ManagementObjectSearcher("SELECT " +
                    string.Join(',', fields) + " FROM " + table);
                int index = 0;
                using var items = searcher.Get();
                foreach (ManagementObject item in items)
                {
                    using (item)
                    {
                        index++;
                        // Instances are numbered from 1 per table, e.g. the second memory module
                        // is "Win32_PhysicalMemory #2".
                        var component = table + " #" + index.ToString();
                        foreach (var field in fields)
                        {
                            var raw = item[field];
                            // Array properties are joined with ", "; null becomes "Unavailable".
                            var value = raw is null ? "Unavailable" : raw is Array values
                                ? string.Join(", ", values.Cast<object>())
                                : raw.ToString()?.Trim() ?? "Unavailable";
                            // A reported 0 or an empty string both become "Not reported".
                            if (value == "" || value == "0") value = "Not reported";
                            result.Add(new(tab, component, field, value, "Windows WMI"));
                        }
                    }
                }
            }
            catch { result.Add(new(tab, table, "Availability", "Unavailable", "Windows WMI")); }
        }

        Query("CPU", "Win32_Processor", ["Name", "Manufacturer", "Description", "SocketDesignation", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed", "L2CacheSize", "L3CacheSize", "AddressWidth"]);
        Query("GPU", "Win32_VideoController", ["Name", "VideoProcessor", "DriverVersion", "DriverDate", "Status"]);
        Query("Memory", "Win32_PhysicalMemory", ["DeviceLocator", "BankLabel", "Manufacturer", "PartNumber", "Capacity", "Speed", "ConfiguredClockSpeed", "DataWidth", "TotalWidth", "SMBIOSMemoryType"]);
        Query("Board", "Win32_BaseBoard", ["Manufacturer", "Product", "Version"]);
        Query("Board", "Win32_BIOS", ["Manufacturer", "SMBIOSBIOSVersion", "ReleaseDate"]);

        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Enumeration continues until the call stops succeeding, which ends the loop after the
            // last adapter.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using (adapter)
                {
                    var d = adapter.Description1; var g = d.Description;
                    // Bytes divided by 2^30 with two decimals, e.g. 8589934592 gives "8.00 GB".
                    result.Add(new("GPU", g, "Dedicated video memory", $"{d.DedicatedVideoMemory / 1073741824.0:F2} GB", "DXGI"));
                    result.Add(new("GPU", g, "Shared system memory limit", $"{d.SharedSystemMemory / 1073741824.0:F2} GB (not dedicated VRAM)", "DXGI"));
                    // IDs are printed as four-digit uppercase hex.
                    result.Add(new("GPU", g, "PCI vendor / device", $"{d.VendorId:X4} / {d.DeviceId:X4}", "DXGI"));
                    result.Add(new("GPU", g, "Adapter class", (d.Flags & AdapterFlags.Software) != 0 ? "Software" : "Hardware adapter", "DXGI"));
                }
            }
        }
        catch { result.Add(new("GPU", "DXGI", "Availability", "Unavailable", "DXGI")); }

        // No optional SMBus/SPD dependency is added merely to expose values Windows does not report.
        result.Add(new("Memory", "Memory controller", "Channel mode / active timings", "Unavailable — not inferred from module count or rated speed", "Capability"));
        // Only these five sets are checked, and AVX-512 is reported from its foundation subset
        // alone.
        var sets = new List<string>();
        if (Sse.IsSupported) sets.Add("SSE"); if (Sse2.IsSupported) sets.Add("SSE2");
        if (Avx.IsSupported) sets.Add("AVX"); if (Avx2.IsSupported) sets.Add("AVX2"); if (Avx512F.IsSupported) sets.Add("AVX-512F");
        result.Add(new("CPU", "Instruction sets", "Available to this process", sets.Count > 0 ? string.Join(", ", sets) : "Not reported", ".NET / OS"));
        return result;
    }

    /// <summary>
    /// Names without a mapping, such as "Name" or "Capacity", pass through unchanged.
    /// </summary>
    public static string Label(string field) => field switch
    {
        "NumberOfCores" => "Physical cores", "NumberOfLogicalProcessors" => "Logical processors",
        "SocketDesignation" => "Socket", "MaxClockSpeed" => "Reported max clock", "L2CacheSize" => "L2 cache", "L3CacheSize" => "L3 cache", "AddressWidth" => "Address width",
        "DeviceLocator" => "Module slot", "BankLabel" => "Bank label", "PartNumber" => "Part number", "ConfiguredClockSpeed" => "Configured speed", "SMBIOSMemoryType" => "Memory type", "SMBIOSBIOSVersion" => "BIOS version", "DriverVersion" => "Driver version", "DriverDate" => "Driver date",
        _ => field
    };

    /// <summary>
    /// The placeholders "Unavailable" and "Not reported" pass through without units.
    /// Capacity converts bytes to GB only when it parses as a number, e.g. 17179869184 gives "16.0
    /// GB"; otherwise the raw value is returned. SMBIOS memory type codes without a mapping keep
    /// the number followed by "(SMBIOS type code)".
    /// </summary>
    public static string Describe(HardwareField item) => item.Field switch
    {
        _ when item.Value is "Unavailable" or "Not reported" => item.Value,
        "Capacity" when ulong.TryParse(item.Value, out var bytes) => $"{bytes / 1073741824.0:F1} GB",
        "MaxClockSpeed" => item.Value + " MHz (reported maximum, not live)",
        "L2CacheSize" or "L3CacheSize" => item.Value + " KB",
        "Speed" or "ConfiguredClockSpeed" => item.Value + " (SMBIOS-reported; not a live clock)",
        "SMBIOSMemoryType" => item.Value switch
        {
            "26" => "DDR4", "34" => "DDR5", "30" => "LPDDR4", "35" => "LPDDR5",
            _ => item.Value + " (SMBIOS type code)"
        },
        _ => item.Value
    };
}
