/*
 * Saved benchmark results: every result is kept as indented JSON in a local folder, rewritten in
 * place when the same result is saved again, and can be read back; a file that is not a RenreTra
 * result is refused.
 */
using System.Text.Json;

namespace RenreTra;

internal static class LocalRuns
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenreTra", "Runs");

    public static string Save(RunResult result, string? path)
    {
        if (path == null)
        {
            Directory.CreateDirectory(Folder);
            path = Path.Combine(Folder, $"renretra-run-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.json");
        }
        File.WriteAllText(path, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    public static RunResult Read(string path)
    {
        RunResult? result;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("suite", out var suite) || suite.ValueKind != JsonValueKind.String || !suite.GetString()!.StartsWith("renretra-") || !document.RootElement.TryGetProperty("measurements", out _))
                throw new InvalidDataException("This file is not a RenreTra result.");
            result = document.RootElement.Deserialize<RunResult>();
        }
        catch (JsonException error) { throw new InvalidDataException("This file is not a RenreTra result: " + error.Message, error); }
        return result ?? throw new InvalidDataException("This file is not a RenreTra result.");
    }

    /// <summary>Saves twice to one path, reads it back and refuses a foreign file; writes local-runs-qa.json.</summary>
    public static void SelfTest()
    {
        var folder = Path.Combine(Path.GetTempPath(), "renretra-runs-qa-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var result = new RunResult { title = "Local run QA" };
            result.measurements.memory_errors = 3;
            var path = Save(result, Path.Combine(folder, "run.json"));
            result.title = "Local run QA, saved again";
            if (Save(result, path) != path || Directory.GetFiles(folder).Length != 1) throw new Exception("Repeat save did not keep its path");
            var read = Read(path);
            if (read.title != result.title || read.measurements.memory_errors != 3) throw new Exception("Saved run did not read back");
            var foreign = Path.Combine(folder, "foreign.json");
            File.WriteAllText(foreign, "{\"name\":\"not a result\"}");
            try { Read(foreign); throw new Exception("A foreign file was accepted"); } catch (InvalidDataException) { }
            File.WriteAllText("local-runs-qa.json", File.ReadAllText(path));
        }
        finally { Directory.Delete(folder, true); }
    }
}
