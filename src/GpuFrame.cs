namespace RenreTra;
using System.Drawing;

/// <summary>One rendered flight frame with its GPU timing and adapter details.</summary>
public sealed record GpuFrame(Bitmap Image, int Width, int Height, long Frame, int Total, double GpuMs, double AverageFps, bool Hardware, string Adapter, double Elapsed = 0, double LoopFps = 0);
