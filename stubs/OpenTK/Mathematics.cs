// Stand-in for OpenTK.Mathematics (OpenTK 4): the vector and matrix members Lambda.CAT.AutoRadar
// calls. Matrices follow OpenTK's convention: row vectors (v * M), stored row by row, so a matrix
// uploaded untransposed reads in GLSL as projection * view * model * v.
namespace OpenTK.Mathematics;

public struct Vector2(float x, float y)
{
    public float X = x, Y = y;
    public static readonly Vector2 Zero = new(0, 0);
}

public struct Vector2i(int x, int y)
{
    public int X = x, Y = y;
}

public struct Vector3(float x, float y, float z)
{
    public float X = x, Y = y, Z = z;
    public static readonly Vector3 UnitZ = new(0, 0, 1);
    public readonly float LengthSquared => X * X + Y * Y + Z * Z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3 Normalize(Vector3 v) => v * (1f / MathF.Sqrt(v.LengthSquared));
}

public struct Vector4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
}

public struct Matrix4
{
    /// <summary>Row by row: M[row * 4 + column].</summary>
    private float[] _m;

    private Matrix4(float[] m) => _m = m;

    public static Matrix4 Identity => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);

    /// <summary>
    /// A copy of a Matrix4 shares its array with the original, and default(Matrix4) has no array,
    /// so its Values is empty; OpenTK's Matrix4 copies its sixteen floats and defaults to all
    /// zeros.
    /// </summary>
    public readonly ReadOnlySpan<float> Values => _m;

    public static Matrix4 CreateOrthographicOffCenter(float left, float right, float bottom, float top, float zNear, float zFar)
    {
        var m = Identity;
        m._m[0] = 2f / (right - left);
        m._m[5] = 2f / (top - bottom);
        m._m[10] = -2f / (zFar - zNear);
        m._m[12] = -(right + left) / (right - left);
        m._m[13] = -(top + bottom) / (top - bottom);
        m._m[14] = -(zFar + zNear) / (zFar - zNear);
        return m;
    }

    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        var z = Vector3.Normalize(eye - target);
        var x = Vector3.Normalize(Vector3.Cross(up, z));
        var y = Vector3.Normalize(Vector3.Cross(z, x));
        return new([x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
                    -Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1]);
    }
}
