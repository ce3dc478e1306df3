/*
 * Run metadata together with per-sensor summaries. `Observe` folds each batch of readings into
 * `sensors`, keeping the minimum, maximum, last value and sample count for each sensor id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreTra;

public sealed class SensorSummary
{
    public double minimum { get; set; }
    public double maximum { get; set; }
    public double last { get; set; }
    public int samples { get; set; }
    public string id { get; set; } = "";
    public string device { get; set; } = "";
    public string group { get; set; } = "";
    public string name { get; set; } = "";
    public string kind { get; set; } = "";
    public string unit { get; set; } = "";
    public string source { get; set; } = "";
}

public sealed class RunConfiguration
{
    public DateTime? finished_utc { get; set; }

    internal void Observe(IEnumerable<SensorReading> readings)
    {
        // Keeps only readings that have a value and one of four kinds, ordered temperatures, then
        // clocks, then load and power. When the cap is reached, the earlier kinds in the ordering
        // get the free slots first.
        foreach (SensorReading reading in readings
            .Where(s => s.Value.HasValue && s.Kind is "Temperature" or "Clock" or "Load" or "Power")
            .OrderBy(s => s.Kind == "Temperature" ? 0 : s.Kind == "Clock" ? 1 : 2))
        {
            // NaN and infinite values are skipped so they cannot affect the minimum or maximum.
            if (!double.IsFinite(reading.Value!.Value)) continue;
            // Lookup is by id, so repeated readings for one sensor, within a batch or across
            // batches, update the same summary.
            SensorSummary? summary = sensors.FirstOrDefault(s => s.id == reading.Id);
            double value = reading.Value.Value;
            if (summary == null)
            {
                // Caps the list at 384 summaries; sensors already tracked keep updating after the
                // cap.
                if (sensors.Count >= 384) continue;
                summary = new SensorSummary
                {
                    id = reading.Id,
                    device = reading.Device,
                    group = reading.Group,
                    name = reading.Name,
                    kind = reading.Kind,
                    unit = reading.Unit,
                    source = reading.Id.StartsWith("windows-power/") ? "Windows OS-reported estimate" : "Hardware monitor",
                    minimum = value,
                    maximum = value,
                    last = value
                };
                sensors.Add(summary);
            }
            // A new summary starts with minimum = maximum = value, so after these updates it holds
            // that value and 1 sample.
            summary.minimum = Math.Min(summary.minimum, value);
            summary.maximum = Math.Max(summary.maximum, value);
            summary.last = value;
            summary.samples++;
        }
    }

    /// <summary>
    /// `ToString(3)` gives major.minor.build, for example "1.2.0", or "Unknown" when the assembly
    /// has no version.
    /// </summary>
    public string app_version { get; set; } = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "Unknown";
    public DateTime started_utc { get; set; } = DateTime.UtcNow;
    public List<HardwareField> components { get; set; } = new();
    public List<SensorSummary> sensors { get; set; } = new();
}
