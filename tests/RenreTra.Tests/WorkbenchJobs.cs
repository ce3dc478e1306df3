/*
 * The main window's jobs through the classes that it calls, and the rules they rest on.
 */
using System.Text.Json;

namespace RenreTra.Tests;

public class WorkbenchJobs
{
    /// <summary>
    /// A Progress with no handler, so the progress messages of each job are dropped.
    /// </summary>
    static readonly Progress<string> quiet = new();

    static string TempFile(string text)
    {
        // The temporary file is left on disk after the test.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task BenchmarkMeasuresSavesAndReadsBack()
    {
        var result = await Engine.Run(2, quiet, CancellationToken.None);
        var m = result.measurements;
        Assert.True(m.single_ops > 0 && m.multi_ops > 0 && m.memory_mbps > 0);
        Assert.Equal(0, m.memory_errors);
        Assert.NotEmpty(m.thermal_samples);
        // Saving with null must place the file under LocalRuns.Folder, and reading it back must
        // give the same JSON as the run itself.
        var path = LocalRuns.Save(result, null);
        Assert.StartsWith(LocalRuns.Folder, path);
        Assert.Equal(JsonSerializer.Serialize(result), JsonSerializer.Serialize(LocalRuns.Read(path)));
        Assert.StartsWith("No memory pattern or copy errors", HealthFeedback.Describe(result).First());
    }

    [Fact]
    public void OpeningAFileThatIsNotAResultIsRefused()
    {
        // Not JSON, another suite, no measurements and a JSON array must each be refused with
        // InvalidDataException.
        foreach (var text in new[] { "not json", "{\"suite\":\"other\",\"measurements\":{}}", "{\"suite\":\"renretra-1\"}", "[]" })
            Assert.Throws<InvalidDataException>(() => LocalRuns.Read(TempFile(text)));
    }

    [Fact]
    public void HealthFeedbackReportsErrorsMissingSensorsAndTheHottest()
    {
        var result = new RunResult();
        result.measurements.memory_errors = 3;
        result.measurements.memory_tested_mb = 256;
        // A sample with both trailing values null should yield the missing-temperature line, whose
        // expected text carries the 30 of this sample.
        result.measurements.thermal_samples.Add(new ThermalSample(30, 1e6, null, null));
        var lines = HealthFeedback.Describe(result).ToList();
        Assert.StartsWith("3 memory errors in the 256 MB tested", lines[0]);
        Assert.Contains("No CPU temperature was reported during the 30-second sustained run.", lines);
        Assert.Contains(lines, line => line.StartsWith("No hardware sensors were readable"));
        // Of the two temperature sensors, the CPU one at 81.5 is above the GPU one at 64, so it
        // must be the one named as hottest.
        result.configuration = JsonSerializer.Deserialize<RunConfiguration>("{\"sensors\":[{\"kind\":\"Temperature\",\"device\":\"CPU\",\"name\":\"Package\",\"maximum\":81.5},{\"kind\":\"Temperature\",\"device\":\"GPU\",\"name\":\"Core\",\"maximum\":64}]}");
        Assert.Contains("Hottest sensor: CPU / Package reached 81.5 °C.", HealthFeedback.Describe(result));
    }

    [Fact]
    public async Task StabilityRunsItsDurationAndKeepsACancelledReport()
    {
        var report = await Stability.Run(2, quiet, CancellationToken.None);
        Assert.Equal("duration_reached", report.stop_reason);
        Assert.True(report.cpu_checks > 0 && report.memory_passes > 0 && report.cpu_errors == 0 && report.memory_errors == 0);
        using var stop = new CancellationTokenSource();
        // The token is cancelled before the call, so even a 60-length run must come back with
        // stop_reason "cancelled" rather than throw.
        stop.Cancel();
        Assert.Equal("cancelled", (await Stability.Run(60, quiet, stop.Token)).stop_reason);
    }

    [Fact]
    public void HardwarePageReadsThisMachine()
    {
        // The model comes from the first "model name" line of /proc/cpuinfo; Split(':')[1] takes
        // the text after the first colon, so this test needs Linux.
        var model = File.ReadAllLines("/proc/cpuinfo").First(line => line.StartsWith("model name")).Split(':')[1].Trim();
        Assert.Contains(HardwareInfo.Read(), field => field.Tab == "CPU" && field.Value == model);
        using var telemetry = new Telemetry();
        var readings = telemetry.Read();
        Assert.Contains(readings, reading => reading.Kind == "Load" && reading.Value.HasValue);
        // Besides a load reading with a value, some reading in the Memory group must be above
        // zero.
        Assert.Contains(readings, reading => reading.Group == "Memory" && reading.Value > 0);
    }

    [Fact]
    public async Task MemoryCheckRunsAndStops()
    {
        var ram = await MemoryChecks.Run("ram", 64, 1, quiet, CancellationToken.None);
        Assert.Equal("duration_reached", ram.stop_reason);
        Assert.True(ram.pattern_passes > 0 && ram.errors == 0);
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        // The VRAM check is cancelled before it starts, so its report must show "cancelled" rather
        // than the 30 it was asked to run.
        Assert.Equal("cancelled", (await MemoryChecks.Run("vram", 64, 30, quiet, stop.Token)).stop_reason);
    }

    [Fact]
    public async Task StorageCheckRefusesAMissingFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A missing folder must be refused with DirectoryNotFoundException, and the check must not
        // have created it.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => StorageCheck.Run(folder, 64, quiet, CancellationToken.None));
        Assert.False(Directory.Exists(folder));
    }
}
