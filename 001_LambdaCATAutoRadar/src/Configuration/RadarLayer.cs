using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Configuration;

/// <summary>One height band of the radar, in GL height (Hammer Z): its top, then its bottom.</summary>
internal readonly record struct RadarLayer(float Max, float Min);

/// <summary>An 8-bit colour from a "r g b a" key.</summary>
internal readonly record struct Rgba(byte R, byte G, byte B, byte A)
{
    public Vector4 ToVector4() => new(R / 255f, G / 255f, B / 255f, A / 255f);
}
