/*
 * Members that the sources call and that .NET Framework 4.8 lacks, given the same behaviour as in
 * newer .NET: nint.Zero, double/float.IsFinite, Array.Fill and PeriodicTimer.
 */
using System;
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
