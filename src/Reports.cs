/*
 * Result rows shared by the benchmark, the stability run and the memory checks. Property names are
 * the snake_case names of the saved and uploaded JSON.
 */
namespace RenreTra;

/// <summary>One sensor sample during a sustained or stability run; a missing sensor stays null.</summary>
public record ThermalSample(double seconds, double cpu_ops_per_second, double? temperature_c, double? clock_mhz);

public sealed class StabilityReport
{
    public double requested_seconds { get; set; }
    public double elapsed_seconds { get; set; }
    public int cpu_workers { get; set; }
    public int memory_tested_mb { get; set; }
    public long cpu_checks { get; set; }
    public long memory_passes { get; set; }
    public long cpu_errors { get; set; }
    public long memory_errors { get; set; }
    public string stop_reason { get; set; } = "incomplete";
    public string? failure { get; set; }
    public string sensor_status { get; set; } = "Unavailable";
    public List<ThermalSample> samples { get; set; } = new();
}

public sealed class MemoryCheckReport
{
    /// <summary>"ram" or "vram".</summary>
    public string kind { get; set; } = "ram";
    public string device { get; set; } = "";
    public int requested_mib { get; set; }
    public int tested_mib { get; set; }
    public long pattern_passes { get; set; }
    public long errors { get; set; }
    public double elapsed_seconds { get; set; }
    public string stop_reason { get; set; } = "incomplete";
    public string? failure { get; set; }
    public string scope { get; set; } = "";
}
