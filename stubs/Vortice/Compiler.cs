/*
 * Stand-in for Vortice.D3DCompiler: CompileFromFile reads the HLSL file and checks that the entry
 * point is defined in it; the bytes it returns are the source, since the stand-in device shades
 * on the CPU (Rasterizer) and runs no HLSL.
 */
using System.Text;
using System.Text.RegularExpressions;
using SharpGen.Runtime;

namespace Vortice.D3DCompiler;

public static class Compiler
{
    public static ReadOnlyMemory<byte> CompileFromFile(string fileName, string entryPoint, string profile)
    {
        var source = File.ReadAllText(fileName);
        if (!Regex.IsMatch(source, @"\b" + Regex.Escape(entryPoint) + @"\s*\("))
            throw new SharpGenException(new Result(unchecked((int)0x80004005)), $"{fileName}: error X3501: '{entryPoint}': entrypoint not found");
        return Encoding.UTF8.GetBytes(source);
    }
}
