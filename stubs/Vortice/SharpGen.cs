/*
 * Stand-in for SharpGen.Runtime, the COM interop layer under Vortice: the HRESULT wrapper Result
 * and the ComObject base of every Direct3D 11 / DXGI object in this stand-in.
 */
namespace SharpGen.Runtime;

public readonly struct Result
{
    public Result(int code) => Code = code;
    public int Code { get; }
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;
    public static Result Ok => new(0);
    public void CheckError() { if (Failure) throw new SharpGenException(this); }
}

public sealed class SharpGenException : Exception
{
    public SharpGenException(Result result, string? message = null) : base(message ?? $"HRESULT 0x{result.Code:X8}") => ResultCode = result;
    public Result ResultCode { get; }
}

public abstract class ComObject : IDisposable
{
    /// <summary>Another interface of the same object; answers E_NOINTERFACE when it has none.</summary>
    public T QueryInterface<T>() where T : ComObject => this as T ?? Query(typeof(T)) as T ?? throw new SharpGenException(new Result(unchecked((int)0x80004002)), "No such interface");
    protected virtual object? Query(Type type) => null;
    public virtual void Dispose() { }
}
