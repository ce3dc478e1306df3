/*
 * Local error records: Record writes the context and the full exception to a new text file in the
 * user's local application data and returns its path; ShowError records and then tells the user.
 */
namespace RenreTra;

internal static class Diagnostics
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenreTra", "Diagnostics");

    public static string Record(string context, Exception? error)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"renretra-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.txt");
        File.WriteAllText(path, $"{context}\r\n{DateTime.UtcNow:O}\r\nRenreTra {typeof(Diagnostics).Assembly.GetName().Version} · {Environment.OSVersion}\r\n\r\n{error?.ToString() ?? "No exception details."}\r\n");
        return path;
    }

    public static void ShowError(string context, Exception error, IWin32Window? owner)
    {
        var path = Record(context, error);
        MessageBox.Show(owner, $"{context}.\n\n{error.Message}\n\nLocal diagnostics: {path}", "RenreTra.app", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
