/*
 * Observations for the Results page, taken only from what the result holds: memory errors,
 * sustained-run samples, the sensors observed during the run, memory-check reports and graphics
 * measurements. Missing readings are said to be missing; nothing is estimated.
 */
namespace RenreTra;

internal static class HealthFeedback
{
    public static IEnumerable<string> Describe(RunResult result)
    {
        var m = result.measurements;
        yield return m.memory_errors == 0
            ? $"No memory pattern or copy errors in the {m.memory_tested_mb} MB tested."
            : $"{m.memory_errors} memory errors in the {m.memory_tested_mb} MB tested. Check stability before trusting the scores.";
        var samples = m.thermal_samples;
        if (samples.Count > 0)
        {
            var temperatures = samples.Where(s => s.temperature_c.HasValue).ToList();
            yield return temperatures.Count > 0
                ? $"Highest CPU temperature in the sustained run: {temperatures.Max(s => s.temperature_c!.Value):N1} °C over {samples.Count} samples."
                : $"No CPU temperature was reported during the {samples.Last().seconds:N0}-second sustained run.";
            if (samples.Count > 1 && samples[0].cpu_ops_per_second > 0)
                yield return $"Sustained throughput went from {samples[0].cpu_ops_per_second / 1e6:N2} to {samples.Last().cpu_ops_per_second / 1e6:N2} M ops/s ({(samples.Last().cpu_ops_per_second / samples[0].cpu_ops_per_second - 1) * 100:+0.0;-0.0} %).";
        }
        var sensors = result.configuration?.sensors ?? new List<SensorSummary>();
        if (sensors.Count == 0) yield return "No hardware sensors were readable during this run; missing readings are unknown, not zero.";
        else
        {
            yield return $"{sensors.Count} sensors observed: " + string.Join(", ", sensors.GroupBy(s => s.kind).Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}"));
            var hottest = sensors.Where(s => s.kind == "Temperature").OrderByDescending(s => s.maximum).FirstOrDefault();
            if (hottest != null) yield return $"Hottest sensor: {hottest.device} / {hottest.name} reached {hottest.maximum:N1} °C.";
        }
        foreach (var check in result.diagnostics)
            yield return $"{check.kind.ToUpperInvariant()} check on {check.device}: {check.tested_mib} MiB, {check.pattern_passes} pattern passes, {check.errors} mismatches, {check.stop_reason}.";
        if (m.gpu_results.Count == 0) yield return "No graphics measurements in this result.";
        foreach (var gpu in m.gpu_results)
            yield return $"Graphics {gpu.width} × {gpu.height}: {gpu.fps:N1} FPS frame loop, {gpu.p1_fps:N1} FPS 1% low{(gpu.hardware ? "" : ", software renderer (not ranked)")}.";
    }
}
