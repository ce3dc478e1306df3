/*
 * The sensor helper: a second copy of the program started with `--sensor-helper <pipe> <token>
 * <parent>` that reads the sensors and hands them to this process over a named pipe. A request
 * must carry the random token chosen at start; the helper ends when its parent does or Stop is
 * called. Current is null while no helper answers, so Telemetry falls back to local polling.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenreTra;

/// <summary>
/// Start sets the process, pipe name and token together under gate, and Current copies them under
/// the same lock; Stop clears only the process, which is enough for Current to answer null.
/// </summary>
internal static class SensorBridge
{
    private static readonly object gate = new();
    private static Process? helper;
    private static string? pipe, token;

    public static string Status { get; private set; } = "Sensor helper off; sensors readable without it are shown";

    public static bool Running { get { lock (gate) return helper is { HasExited: false }; } }

    public static List<SensorReading>? Current
    {
        // The lock covers only the copying of name and token, so the 2-second connect wait never
        // blocks Start or Stop. One read is one connection: the token goes out as a line and one
        // JSON line comes back. Any failure, a timeout included, gives null with the reason kept
        // in Status.
        get
        {
            string? name, secret;
            lock (gate)
            {
                if (helper is not { HasExited: false }) return null;
                name = pipe; secret = token;
            }
            try
            {
                using var client = new NamedPipeClientStream(".", name!, PipeDirection.InOut);
                client.Connect(2000);
                var writer = new StreamWriter(client) { AutoFlush = true };
                writer.WriteLine(secret);
                var readings = JsonSerializer.Deserialize<List<SensorReading>>(new StreamReader(client).ReadLine() ?? "null");
                Status = $"Sensor helper running (process {helper.Id})";
                return readings;
            }
            catch (Exception error)
            {
                Status = "Sensor helper did not answer: " + error.Message;
                return null;
            }
        }
    }

    public static void Start()
    {
        lock (gate)
        {
            if (helper is { HasExited: false }) return;
            // Each start gets a fresh pipe name and 32 random bytes as its token. Their
            // 44-character Base64 text has no spaces, so it travels as one command-line argument.
            pipe = "renretra-sensors-" + Guid.NewGuid().ToString("N");
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            token = Convert.ToBase64String(bytes);
            // The helper is this same executable, given the current process id so it can exit when
            // this process does.
            helper = Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly()!.Location,
                $"--sensor-helper {pipe} {token} {Process.GetCurrentProcess().Id}") { UseShellExecute = false, CreateNoWindow = true });
            Status = $"Sensor helper started (process {helper!.Id})";
        }
    }

    public static void Stop()
    {
        lock (gate)
        {
            // If Kill throws because the process has just ended, Dispose and the reset still run,
            // so Running reads false afterwards.
            try { if (helper is { HasExited: false }) helper.Kill(); } catch { }
            helper?.Dispose();
            helper = null;
            Status = "Sensor helper off; sensors readable without it are shown";
        }
    }

    public static async Task HelperAsync(string[] args)
    {
        if (args.Length < 4 || !int.TryParse(args[3], out int parentId))
            throw new ArgumentException("Usage: --sensor-helper <pipe> <token> <parent process id>");
        using var parent = Process.GetProcessById(parentId);
        // Mono's pipe wait ignores cancellation, so the helper exits once its parent has gone.
        _ = Task.Run(async () => { while (!parent.HasExited) await Task.Delay(500); Environment.Exit(0); });
        using var telemetry = new Telemetry();
        while (true)
        {
            // A new single-instance server is made for each request and disposed at the end of
            // each iteration, a continue included, so the next client can connect under the same
            // name. A wrong token gets no reply.
            using var server = new NamedPipeServerStream(args[1], PipeDirection.InOut, 1);
            await server.WaitForConnectionAsync();
            // An IOException from a client that drops mid-exchange is swallowed, so the loop keeps
            // serving.
            try
            {
                var reader = new StreamReader(server);
                if (reader.ReadLine() != args[2]) continue;
                var writer = new StreamWriter(server) { AutoFlush = true };
                writer.WriteLine(JsonSerializer.Serialize(telemetry.Read()));
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// It makes up to 40 tries 250 ms apart, each with its own 2-second connect limit, so it gives
    /// up after roughly 10 to 90 seconds. The helper is stopped on every path.
    /// </summary>
    public static void SelfTest()
    {
        Start();
        try
        {
            List<SensorReading>? readings = null;
            for (int attempt = 0; attempt < 40 && readings == null; attempt++)
            {
                // This is checked first, so a helper that has already exited fails at once rather
                // than after all 40 tries.
                if (!Running) throw new Exception("Sensor helper exited: " + Status);
                readings = Current;
                if (readings == null) Thread.Sleep(250);
            }
            if (readings == null) throw new Exception("Sensor helper gave no readings: " + Status);
            File.WriteAllText("sensor-bridge-qa.json", JsonSerializer.Serialize(readings));
        }
        finally { Stop(); }
    }
}
