/*
 * Runs a background loop that reads GPU sensors about once a second and publishes a one-line
 * status string through Text. The constructor starts the loop, and DisposeAsync cancels it and
 * awaits it before disposing the token source.
 */
namespace RenreTra;

using System.Linq;

/// <summary>Polls GPU sensors in the background while a flight is running.</summary>
internal sealed class FlightSensors : IAsyncDisposable {
    private readonly CancellationTokenSource stop = new();
    private readonly Task worker;
    private string text = "GPU temperature unavailable · reading supported sensors…";
    public string Text => Volatile.Read(ref text);

    public FlightSensors() => worker = Task.Run(async () => {
        try {
            using var telemetry = new Telemetry();
            while (!stop.IsCancellationRequested) {
                // Keeps only sensors whose group starts with Gpu and that currently report a
                // value.
                var sensors = telemetry.Read().Where(s => s.Group.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) && s.Value.HasValue).ToList();
                var temps = sensors.Where(s => s.Kind == "Temperature").Select(s => s.Value!.Value).ToList();
                var core = sensors.FirstOrDefault(s => s.Kind == "Clock" && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase));
                var load = sensors.FirstOrDefault(s => s.Kind == "Load" && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase));
                // When several temperature sensors report, the hottest is shown: readings 61.2 and
                // 74.8 give "74.8 °C".
                Volatile.Write(ref text, $"GPU temperature {(temps.Count > 0 ? temps.Max().ToString("N1") + " °C" : "Unavailable")} · GPU core clock {core?.Value?.ToString("N0") ?? "Unavailable"} MHz · GPU load {load?.Value?.ToString("N1") ?? "Unavailable"} %");
                // Cancelling during this delay ends the loop silently, while any other exception
                // replaces the text with a fixed message.
                await Task.Delay(1000, stop.Token);
            }
        } catch (OperationCanceledException) {} catch { Volatile.Write(ref text, "GPU sensors unavailable; the flight remains active."); }
    });
    public async ValueTask DisposeAsync() { stop.Cancel(); try { await worker; } finally { stop.Dispose(); } }
}
