/*
 * Component-wise Vector2 helpers: a per-axis minimum and a per-axis clamp.
 */
using System;
using System.Numerics;
namespace PrincessStudio.Utility.Extensions
{
    internal static class NumericsExtensions
    {
        public static Vector2 ImMin(this Vector2 lhs, Vector2 rhs)
        {
            return new Vector2(MathF.Min(lhs.X, rhs.X), MathF.Min(lhs.Y, rhs.Y));
        }

        public static Vector2 ImClamp(this Vector2 v, Vector2 mn, Vector2 mx)
        {
            // Each axis is clamped on its own, e.g. (5,-1) in (0,0)..(3,3) gives (3,0).
            float _x = Math.Clamp(v.X, mn.X, mx.X);
            float _y = Math.Clamp(v.Y, mn.Y, mx.Y);

            return new Vector2(_x, _y);
        }
    }
}
