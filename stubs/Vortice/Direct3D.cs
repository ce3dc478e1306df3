/*
 * Stand-in for Vortice.Direct3D (shared Direct3D enums) and Vortice.Mathematics (Color4), with the
 * values RenreTra uses.
 */
namespace Vortice.Direct3D
{
    public enum DriverType { Unknown, Hardware, Reference, Null, Software, Warp }
    public enum FeatureLevel { Level_11_0 = 0xb000 }
    public enum PrimitiveTopology { Undefined = 0, TriangleList = 4 }
}

namespace Vortice.Mathematics
{
    public readonly struct Color4
    {
        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
    }
}
