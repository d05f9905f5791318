using System.Globalization;

namespace Lambda.CAT.AutoRadar.Geometry;

/// <summary>A point or direction in Hammer space: X east, Y north, Z up.</summary>
internal readonly record struct Vec3(float X, float Y, float Z)
{
    public static Vec3 Zero => new(0, 0, 0);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vec3 Cross(Vec3 a, Vec3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public float Length() => MathF.Sqrt(Dot(this, this));

    public Vec3 Normalized() => this * (1f / Length());

    /// <summary>GL space: (x, y, z) becomes (-x, z, y), so GL Y is height.</summary>
    public Vec3 ToGl() => new(-X, Z, Y);

    public Vec3 ToGlNormal() => ToGl();

    /// <summary>Rounded to a hundredth of a unit, so near-equal points share a key.</summary>
    public (float, float, float) RoundKey() => (MathF.Round(X, 2), MathF.Round(Y, 2), MathF.Round(Z, 2));

    /// <summary>"x y z"; anything that does not read as three numbers is the zero vector.</summary>
    public static Vec3 Parse(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3
               && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
               && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
               && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
            ? new Vec3(x, y, z)
            : Zero;
    }
}

internal readonly record struct Vec2(float X, float Y);

/// <summary>A brush side's plane: unit normal pointing out of the brush, and its distance from the origin.</summary>
internal readonly record struct Plane(Vec3 Normal, float Dist)
{
    /// <summary>
    /// Reads a VMF "(x y z) (x y z) (x y z)" plane, whose points run clockwise seen from outside
    /// the brush.
    /// </summary>
    public static Plane FromVmf(string text)
    {
        var points = text.Split(['(', ')'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length > 0).Select(Vec3.Parse).ToArray();
        if (points.Length != 3)
            throw new FormatException($"Bad plane '{text}'.");
        var normal = Vec3.Cross(points[2] - points[0], points[1] - points[0]).Normalized();
        return new Plane(normal, Vec3.Dot(normal, points[0]));
    }

    /// <summary>Signed: positive outside the brush.</summary>
    public float Distance(Vec3 point) => Vec3.Dot(Normal, point) - Dist;

    /// <summary>The point where three planes meet; false when two of them are parallel.</summary>
    public static bool Intersect(Plane a, Plane b, Plane c, out Vec3 point)
    {
        var bc = Vec3.Cross(b.Normal, c.Normal);
        var det = Vec3.Dot(a.Normal, bc);
        point = Vec3.Zero;
        if (MathF.Abs(det) < 1e-6f)
            return false;
        point = (bc * a.Dist + Vec3.Cross(c.Normal, a.Normal) * b.Dist + Vec3.Cross(a.Normal, b.Normal) * c.Dist) * (1f / det);
        return true;
    }
}
