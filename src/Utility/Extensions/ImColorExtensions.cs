/*
 * Turns a string into a stable colour: its hash, scaled into 0..1, becomes the hue, with
 * saturation 0.5 and value 0.6.
 */
using ImGuiNET;

using System.Numerics;
using System.Runtime.CompilerServices;

namespace PrincessStudio.Utility.Extensions;

public static class ImColorExtensions
{
    public static ImColor ColorFromString(this string pName)
    {
        float h = HashString(pName) / (float)uint.MaxValue;
        return HSVtoRGB(h, 0.5f, 0.6f);
    }

    public static uint HashString(string pStr)
    {
        // Each char is XORed in, then multiplied; null or empty input returns this start value.
        uint hash = 2166136261;
        if (pStr != null)
        {
            foreach (char c in pStr)
            {
                hash = hash ^ c;
                hash *= 16777619;
            }
        }

        return hash;
    }

    public static ImColor HSVtoRGB(float h, float s, float v)
    {
        // For example, h=0, s=0.5, v=0.6: r clamps to 1 and g and b to 0, giving (0.6, 0.3, 0.3).
        float h2 = 6 * h;
        float r = MathF.Abs(h2 - 3) - 1;
        float g = 2 - MathF.Abs(h2 - 2);
        float b = 2 - MathF.Abs(h2 - 4);
        float v2 = 1 - s;

        return new ImColor
        {
            Value = new Vector4
            {
                X = v * (s * Math.Clamp(r, 0, 1) + v2),
                Y = v * (s * Math.Clamp(g, 0, 1) + v2),
                Z = v * (s * Math.Clamp(b, 0, 1) + v2),
                W = 1
            }
        };
    }
}
