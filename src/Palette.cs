/*
 * Colours, fonts and the docked label and row grid that every screen is built from, plus the
 * start-up configuration that the generated ApplicationConfiguration gives newer .NET.
 */
namespace RenreTra;

internal static class Palette
{
    public static readonly Color Background = Color.FromArgb(13, 17, 23);
    public static readonly Color Card = Color.FromArgb(22, 28, 36);
    public static readonly Color Line = Color.FromArgb(44, 54, 66);
    public static readonly Color Text = Color.FromArgb(230, 236, 241);
    public static readonly Color Muted = Color.FromArgb(139, 153, 166);
    public static readonly Color Accent = Color.FromArgb(94, 200, 226);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public static Label Label(string text, float size, Color? color = null, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text, Font = Font(size, style), ForeColor = color ?? Text, BackColor = Color.Transparent,
        Dock = DockStyle.Fill, AutoSize = false, Margin = new Padding(0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
    };

    /// <summary>One column and one row per height: a height of 0 or more is absolute pixels, a
    /// negative height is that many percent.</summary>
    public static TableLayoutPanel Grid(int rows, params float[] heights)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var height in heights) grid.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, -height) : new RowStyle(SizeType.Absolute, height));
        return grid;
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
