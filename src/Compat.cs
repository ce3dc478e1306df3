/*
 * Members that the sources call and that .NET Framework 4.8 lacks, given the same behaviour as in
 * newer .NET: nint.Zero, double/float.IsFinite, Array.Fill and PeriodicTimer. Mono's WinForms has
 * no Control.DeviceDpi or Form.DpiChanged, so those are reached only where the runtime has them,
 * and its DrawToBitmap draws no child controls, so there a capture copies the shown pixels. Mono's
 * shell execution finds no handler for a web address, so there xdg-open is started with it. On
 * Unix a folder's drive is its mount point, not the root that Path.GetPathRoot gives.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RenreTra;

internal static class Compat
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    private static readonly bool mono = Type.GetType("Mono.Runtime") != null;

    extension(Control control)
    {
        public float ScreenDpi => mono ? GraphicsDpi(control) : DeviceDpi(control);
    }

    /// <summary>Runs the action through BeginInvoke after the form's DPI changes.</summary>
    public static void OnDpiChanged(Form form, Action action)
    {
        if (!mono) SubscribeDpiChanged(form, action);
    }

    /// <summary>Control.DrawToBitmap of a shown window.</summary>
    public static void DrawToBitmap(Control control, Bitmap bitmap, Rectangle bounds)
    {
        if (!mono) { control.DrawToBitmap(bitmap, bounds); return; }
        Application.DoEvents(); control.Update();
        var origin = control.PointToScreen(Point.Empty);
        CopyFromScreen(bitmap, new Rectangle(origin.X + bounds.X, origin.Y + bounds.Y, bounds.Width, bounds.Height));
    }

    /// <summary>Copies the screen region into the bitmap at its own offset; only the part on the
    /// screen is copied, since X11 refuses a region past its edge.</summary>
    public static void CopyFromScreen(Bitmap bitmap, Rectangle region)
    {
        var shown = Rectangle.Intersect(region, Screen.FromRectangle(region).Bounds);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(shown.Location, new Point(shown.X - region.X, shown.Y - region.Y), shown.Size);
    }

    /// <summary>Hands the address to the default browser.</summary>
    public static ProcessStartInfo Browser(string url) =>
        mono ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false } : new ProcessStartInfo(url) { UseShellExecute = true };

    /// <summary>The drive that holds the folder: on Unix the longest mount point above it.</summary>
    public static DriveInfo DriveOf(string folder) => Path.DirectorySeparatorChar == '/'
        ? DriveInfo.GetDrives().Where(d => (folder + "/").StartsWith(d.Name.TrimEnd('/') + "/")).OrderByDescending(d => d.Name.Length).First()
        : new DriveInfo(Path.GetPathRoot(folder));

    private static float GraphicsDpi(Control control)
    {
        using var graphics = control.CreateGraphics();
        return graphics.DpiX;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float DeviceDpi(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SubscribeDpiChanged(Form form, Action action) => form.DpiChanged += (_, _) => form.BeginInvoke(action);
}

/// <summary>Ticks at a fixed period; a wait ends false once the timer is disposed.</summary>
internal sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan period;
    private readonly CancellationTokenSource disposed = new();
    private DateTime next;

    public PeriodicTimer(TimeSpan period)
    {
        this.period = period;
        next = DateTime.UtcNow + period;
    }

    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
        var wait = next - DateTime.UtcNow;
        try { if (wait > TimeSpan.Zero) await Task.Delay(wait, linked.Token); }
        catch (OperationCanceledException) when (disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested) { return false; }
        var now = DateTime.UtcNow;
        next = next + period > now ? next + period : now + period;
        return true;
    }

    public void Dispose() => disposed.Cancel();
}
