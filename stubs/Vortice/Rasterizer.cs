/*
 * The stand-in's pixel stage: shades every pixel of a render target on the CPU from the constants
 * the code bound (time, aspect, width, height; a negative width asks for the enhanced look) and
 * the texture in slot 0. Without a texture it draws an animated orbit field; with one it draws a
 * lit, turning globe mapped with that texture over a star field.
 */
namespace Vortice.Direct3D11;

internal static class Rasterizer
{
    public static unsafe void Shade(ID3D11Texture2D target, float time, float aspect, float width, ID3D11Texture2D? texture)
    {
        int w = target.Width, h = target.Height;
        bool enhanced = width < 0;
        if (aspect <= 0 || float.IsNaN(aspect)) aspect = (float)w / h;
        byte* pixels = (byte*)target.Pixels;
        Parallel.For(0, h, y =>
        {
            byte* row = pixels + (long)y * w * 4;
            float v = 1 - (y + 0.5f) / h * 2;
            for (int x = 0; x < w; x++)
            {
                float u = ((x + 0.5f) / w * 2 - 1) * aspect;
                var (r, g, b) = texture == null ? Orbit(u, v, time) : Globe(u, v, time, texture, enhanced);
                row[x * 4] = ToByte(r); row[x * 4 + 1] = ToByte(g); row[x * 4 + 2] = ToByte(b); row[x * 4 + 3] = 255;
            }
        });
    }

    private static byte ToByte(double value) => (byte)(Math.Max(0, Math.Min(1, value)) * 255 + 0.5);

    private static (double, double, double) Orbit(double u, double v, double t)
    {
        double radius = Math.Sqrt(u * u + v * v), angle = Math.Atan2(v, u);
        double ring = 0.5 + 0.5 * Math.Cos(radius * 18 - t * 2 + Math.Sin(angle * 3 + t * 0.5) * 2);
        double glow = Math.Exp(-radius * 2.5);
        return (0.08 + 0.6 * ring * (0.5 + 0.5 * Math.Sin(angle + t * 0.3)) + 0.3 * glow,
                0.06 + 0.5 * ring * (0.5 + 0.5 * Math.Sin(angle * 2 - t * 0.4 + 2)) + 0.2 * glow,
                0.18 + 0.6 * (0.5 + 0.5 * Math.Cos(radius * 6 - t)) * (1 - 0.5 * ring) + 0.4 * glow);
    }

    private static unsafe (double, double, double) Globe(double u, double v, double t, ID3D11Texture2D texture, bool enhanced)
    {
        const double size = 0.72;
        double d2 = (u * u + v * v) / (size * size);
        double lightX = Math.Cos(t * 0.1), lightZ = Math.Sin(t * 0.1);
        if (d2 >= 1)
        {
            double halo = Math.Exp(-(Math.Sqrt(d2) - 1) * (enhanced ? 9 : 14));
            // A hashed star field that stays fixed behind the globe.
            double hash = Math.Abs(Math.Sin(Math.Floor(u * 300) * 12.9898 + Math.Floor(v * 300) * 78.233) * 43758.5453) % 1;
            double star = hash > 0.997 ? (hash - 0.997) * 300 : 0;
            return (0.02 + 0.25 * halo + star, 0.03 + 0.45 * halo + star, 0.07 + 0.85 * halo + star);
        }
        double nx = u / size, ny = v / size, nz = Math.Sqrt(1 - d2);
        double longitude = Math.Atan2(nx, nz) + t * 0.05, latitude = Math.Asin(ny);
        int tx = (int)(((longitude / (2 * Math.PI) + 0.5) % 1 + 1) % 1 * (texture.Width - 1));
        int ty = (int)((0.5 - latitude / Math.PI) * (texture.Height - 1));
        byte* texel = (byte*)texture.Pixels + ((long)ty * texture.Width + tx) * 4;
        double light = Math.Max(0.08, nx * lightX + nz * lightZ * 0.9 + 0.2);
        double rim = Math.Pow(1 - nz, enhanced ? 2 : 3) * 0.5;
        return (texel[0] / 255.0 * light + rim * 0.3, texel[1] / 255.0 * light + rim * 0.5, texel[2] / 255.0 * light + rim);
    }
}
