// Stand-in for the game's Direct3D 11 renderer: rasterises a frame's ImGui draw data in software
// (textured, vertex-coloured triangles, clip rectangles, alpha blending) into a PNG with ImageSharp.
// A texture is the font (id 1) or a view of the Direct3D 11 device stand-in, sampled with wrapping.
using System.Numerics;
using DearImGuiInjection.Backends;
using ImGuiNET;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Host;

/// <summary>
/// Save starts from a solid background colour and, for each draw command without a user callback,
/// reads that command's vertices through the index buffer three at a time; Triangle shifts them by
/// the display position, scans their bounding box cut to the clip rectangle and the image, and
/// weights colour and UV by edge functions divided by the signed area, so either winding passes the
/// sign test. Texels are taken nearest rather than filtered, and each pixel keeps alpha 1 after
/// blending.
/// </summary>
public sealed class SoftwareRenderer
{
    private readonly byte[] _font;
    private readonly int _fontWidth, _fontHeight;

    public SoftwareRenderer(byte[] fontRgba, int width, int height)
    {
        _font = fontRgba;
        _fontWidth = width;
        _fontHeight = height;
    }

    public unsafe void Save(ImDrawDataPtr drawData, string path)
    {
        int width = (int)drawData.DisplaySize.X, height = (int)drawData.DisplaySize.Y;
        var pixels = new Vector4[width * height];
        Array.Fill(pixels, new Vector4(0.12f, 0.14f, 0.17f, 1f));

        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            var list = drawData.CmdListsRange[n];
            var vertices = (ImDrawVert*)list.VtxBuffer.Data;
            var indices = (ushort*)list.IdxBuffer.Data;
            for (int c = 0; c < list.CmdBuffer.Size; c++)
            {
                var cmd = list.CmdBuffer[c];
                if (cmd.UserCallback != IntPtr.Zero) continue;
                var clip = cmd.ClipRect - new Vector4(drawData.DisplayPos, drawData.DisplayPos.X, drawData.DisplayPos.Y);
                var texture = (Pixels: _font, Width: _fontWidth, Height: _fontHeight);
                bool textured = cmd.TextureId == (IntPtr)1 || Direct3D11Device.TryGetPixels(cmd.TextureId, out texture.Width, out texture.Height, out texture.Pixels);
                for (uint i = 0; i < cmd.ElemCount; i += 3)
                {
                    var a = vertices[cmd.VtxOffset + indices[cmd.IdxOffset + i]];
                    var b = vertices[cmd.VtxOffset + indices[cmd.IdxOffset + i + 1]];
                    var d = vertices[cmd.VtxOffset + indices[cmd.IdxOffset + i + 2]];
                    Triangle(pixels, width, height, clip, drawData.DisplayPos, a, b, d, textured ? texture : null);
                }
            }
        }

        using var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                image[x, y] = new Rgba32(pixels[y * width + x]);
        image.SaveAsPng(path);
    }

    private void Triangle(Vector4[] pixels, int width, int height, Vector4 clip, Vector2 origin, ImDrawVert a, ImDrawVert b, ImDrawVert c, (byte[] Pixels, int Width, int Height)? texture)
    {
        Vector2 p0 = a.pos - origin, p1 = b.pos - origin, p2 = c.pos - origin;
        float area = Edge(p0, p1, p2);
        if (Math.Abs(area) < 1e-6f) return;
        int minX = (int)Math.Max(Math.Floor(Math.Min(p0.X, Math.Min(p1.X, p2.X))), Math.Max(0, clip.X));
        int maxX = (int)Math.Min(Math.Ceiling(Math.Max(p0.X, Math.Max(p1.X, p2.X))), Math.Min(width, clip.Z));
        int minY = (int)Math.Max(Math.Floor(Math.Min(p0.Y, Math.Min(p1.Y, p2.Y))), Math.Max(0, clip.Y));
        int maxY = (int)Math.Min(Math.Ceiling(Math.Max(p0.Y, Math.Max(p1.Y, p2.Y))), Math.Min(height, clip.W));
        Vector4 c0 = Color(a.col), c1 = Color(b.col), c2 = Color(c.col);

        for (int y = minY; y < maxY; y++)
        {
            for (int x = minX; x < maxX; x++)
            {
                // Sampled just off the pixel's centre, so that no shared edge passes through it and
                // it is drawn by one of the two triangles beside that edge.
                var p = new Vector2(x + 0.501f, y + 0.503f);
                float w0 = Edge(p1, p2, p) / area, w1 = Edge(p2, p0, p) / area, w2 = Edge(p0, p1, p) / area;
                if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                var color = c0 * w0 + c1 * w1 + c2 * w2;
                if (texture is var (texels, textureWidth, textureHeight))
                {
                    var uv = a.uv * w0 + b.uv * w1 + c.uv * w2;
                    int tx = Math.Min((int)((uv.X - MathF.Floor(uv.X)) * textureWidth), textureWidth - 1), ty = Math.Min((int)((uv.Y - MathF.Floor(uv.Y)) * textureHeight), textureHeight - 1);
                    int t = (ty * textureWidth + tx) * 4;
                    color *= new Vector4(texels[t], texels[t + 1], texels[t + 2], texels[t + 3]) / 255f;
                }
                ref var dst = ref pixels[y * width + x];
                dst = new Vector4(Vector3.Lerp(new Vector3(dst.X, dst.Y, dst.Z), new Vector3(color.X, color.Y, color.Z), color.W), 1f);
            }
        }
    }

    private static float Edge(Vector2 a, Vector2 b, Vector2 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static Vector4 Color(uint col) =>
        new Vector4(col & 0xFF, (col >> 8) & 0xFF, (col >> 16) & 0xFF, (col >> 24) & 0xFF) / 255f;
}
