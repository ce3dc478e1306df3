/*
 * The command-line jobs, each started as the README starts the program: mono RenreTra.exe with
 * its flag, in a fresh folder that receives the files it writes. The tests run under Xvfb.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RenreTra.Tests;

/// <summary>
/// Each test starts the program once through Run and then passes the folder to Wrote, which checks
/// the expected files and fails if any error text file appeared.
/// </summary>
public class CommandLineJobs
{
    /// <summary>Runs RenreTra.exe with the flag in a new folder and returns the folder once it exits.</summary>
    internal static string Run(string flag, int minutes = 4)
    {
        // A GUID-named folder keeps the files of each run apart from every other run; the folder
        // is left in place afterwards.
        var folder = Path.Combine(Path.GetTempPath(), "renretra-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenreTra.exe");
        // The executable path is quoted so that a base directory with spaces still reaches mono as
        // one argument, and the working directory is the new folder so that files written by
        // relative name land there.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {flag}") { WorkingDirectory = folder, UseShellExecute = false })!;
        // The wait is in milliseconds: the default 4 minutes gives 240000. On timeout the process
        // is killed before the exception so it does not outlive the test.
        if (!process.WaitForExit(minutes * 60000)) { process.Kill(); throw new TimeoutException(flag + " did not finish"); }
        Assert.Equal(0, process.ExitCode);
        return folder;
    }

    static void Wrote(string folder, params string[] names)
    {
        // The failure message lists the files that are actually present, so a misnamed output is
        // visible.
        foreach (var name in names) Assert.True(File.Exists(Path.Combine(folder, name)), name + " missing; " + string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName)));
        // A file matching *error*.txt fails the test even when every expected file exists.
        Assert.Empty(Directory.GetFiles(folder, "*error*.txt"));
    }

    [Fact]
    public void SelfTestRunsEveryPartAndTheSensorHelper()
    {
        var folder = Run("--self-test");
        Wrote(folder, "self-test-passed.txt", "local-runs-qa.json", "stability-qa.json", "os-clock-qa.json", "sensor-bridge-qa.json");
        // Besides existing, the sensor file must deserialize to a non-empty list of SensorReading.
        Assert.NotEmpty(JsonSerializer.Deserialize<List<SensorReading>>(File.ReadAllText(Path.Combine(folder, "sensor-bridge-qa.json")))!);
    }

    [Fact]
    public void MemoryQaChecksRamAndVram() => Wrote(Run("--memory-qa"), "memory-check-qa.json");

    [Fact]
    public void StorageQaWritesItsFigures() => Wrote(Run("--storage-qa"), "storage-qa.json");

    [Fact]
    public void GpuQaRendersChangingFrames() => Wrote(Run("--gpu-qa"), "gpu-qa.json", "gpu-render-1.png", "gpu-render-4.png", "gpu-window.png");

    [Fact]
    public void PresentationQaCompletesCancelsAndFails() => Wrote(Run("--presentation-qa"), "presentation-qa.json");

    [Fact]
    public void DemoQaFlies() => Wrote(Run("--demo-qa"), "demo-qa-passed.txt");

    [Fact]
    public void DemoLifecycleQaEndsEveryWay() => Wrote(Run("--demo-lifecycle-qa"), "demo-lifecycle-qa-passed.txt");

    /// <summary>
    /// This job gets 8 minutes instead of the default 4.
    /// </summary>
    [Fact]
    public void EarthFlightQaFliesThreeMinutes() => Wrote(Run("--earth-flight-qa", 8), "earth-flight-qa-passed.txt");

    [Fact]
    public void UiQaWalksEveryPageWithARealBenchmark()
    {
        var folder = Run("--ui-qa");
        Wrote(folder, "ui-qa-passed.txt", "ui-review/07-results-measured.png", "ui-review/21-memory-small.png");
        // Besides the screenshots, the saved run must hold a measured single_ops above zero.
        Assert.True(JsonSerializer.Deserialize<RunResult>(File.ReadAllText(Path.Combine(folder, "ui-review", "actual-run.json")))!.measurements.single_ops > 0);
    }
}
