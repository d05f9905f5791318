using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator;

/// <summary>
/// The map's collision world: the world brushes that stop a player, the displacement surfaces and
/// any prop triangles added later. Brushes and triangles are bucketed into a coarse X/Y grid so a
/// trace only tests what lies near it.
/// </summary>
public sealed class BspCollision
{
    // CONTENTS_SOLID | WINDOW | GRATE | MOVEABLE | PLAYERCLIP | MONSTER: what stops a player.
    private const int MaskPlayerSolid = 0x1 | 0x2 | 0x8 | 0x4000 | 0x10000 | 0x2000000;
    private const float CellSize = 128f;
    private const float Epsilon = 0.01f;

    private readonly List<ConvexBrush> _brushes = [];
    private readonly List<Triangle> _triangles = [];
    private readonly Dictionary<(int X, int Y), List<int>> _brushCells = [];
    private readonly Dictionary<(int X, int Y), List<int>> _triangleCells = [];
    private int[] _brushStamp = [];
    private int[] _triangleStamp = [];
    private int _stamp;

    public int BrushCount => _brushes.Count;
    public int DisplacementTriCount { get; }
    public Vector3 WorldMins { get; private set; } = new(float.MaxValue);
    public Vector3 WorldMaxs { get; private set; } = new(float.MinValue);

    public BspCollision(BspFile bsp)
    {
        foreach (var index in bsp.GetWorldBrushIndices().Order())
        {
            var brush = bsp.Brushes[index];
            if ((brush.Contents & MaskPlayerSolid) == 0)
                continue;
            var planes = new (Vector3 Normal, float Dist)[brush.NumSides];
            for (var i = 0; i < brush.NumSides; i++)
            {
                var plane = bsp.Planes[bsp.BrushSides[brush.FirstSide + i].PlaneNum];
                planes[i] = (plane.Normal, plane.Dist);
            }
            if (BrushBounds(planes, out var mins, out var maxs))
                AddBrush(new ConvexBrush(planes, mins, maxs));
        }

        foreach (var disp in bsp.DispInfos)
        {
            var (vertices, indices) = bsp.BuildDisplacementMesh(disp);
            for (var i = 0; i + 2 < indices.Length; i += 3)
                AddTriangle(vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
        }
        DisplacementTriCount = _triangles.Count;
    }

    /// <summary>Adds one solid prop's world-space collision triangles.</summary>
    public void AddSolidTriangles(List<(Vector3 A, Vector3 B, Vector3 C)> triangles)
    {
        foreach (var (a, b, c) in triangles)
            AddTriangle(a, b, c);
    }

    /// <summary>
    /// Traces the vertical line at (x, y) from <paramref name="fromZ"/> toward
    /// <paramref name="toZ"/> and returns the first surface met, its normal facing the start. A
    /// start inside a brush is a hit at the start; a line along a brush's side face meets that brush.
    /// </summary>
    public VerticalHit CastVertical(float x, float y, float fromZ, float toZ)
    {
        var start = new Vector3(x, y, fromZ);
        var end = new Vector3(x, y, toZ);
        var best = new VerticalHit();
        var bestFraction = float.MaxValue;
        foreach (var brush in Candidates(_brushCells, ref _brushStamp, _brushes.Count, x, y, x, y))
        {
            if (ClipToBrush(_brushes[brush], start, end, Epsilon, out var fraction, out var normal) && fraction < bestFraction)
            {
                bestFraction = fraction;
                best = new VerticalHit(true, fromZ + (toZ - fromZ) * fraction, normal);
            }
        }
        foreach (var index in Candidates(_triangleCells, ref _triangleStamp, _triangles.Count, x, y, x, y))
        {
            if (IntersectTriangle(_triangles[index], start, end, out var fraction) && fraction < bestFraction)
            {
                bestFraction = fraction;
                var normal = _triangles[index].Normal;
                best = new VerticalHit(true, fromZ + (toZ - fromZ) * fraction, normal.Z * (toZ - fromZ) > 0 ? -normal : normal);
            }
        }
        return best;
    }

    /// <summary>True when the point lies inside a solid brush.</summary>
    public bool IsPointSolid(float x, float y, float z)
    {
        var point = new Vector3(x, y, z);
        foreach (var index in Candidates(_brushCells, ref _brushStamp, _brushes.Count, x, y, x, y))
            if (_brushes[index].Planes.All(p => Vector3.Dot(p.Normal, point) - p.Dist < -Epsilon))
                return true;
        return false;
    }

    /// <summary>True when the segment passes through a brush or crosses a triangle.</summary>
    public bool IsSegmentBlocked(Vector3 a, Vector3 b)
    {
        float minX = MathF.Min(a.X, b.X), minY = MathF.Min(a.Y, b.Y);
        float maxX = MathF.Max(a.X, b.X), maxY = MathF.Max(a.Y, b.Y);
        foreach (var index in Candidates(_brushCells, ref _brushStamp, _brushes.Count, minX, minY, maxX, maxY))
            if (ClipToBrush(_brushes[index], a, b, -Epsilon, out _, out _))
                return true;
        foreach (var index in Candidates(_triangleCells, ref _triangleStamp, _triangles.Count, minX, minY, maxX, maxY))
            if (IntersectTriangle(_triangles[index], a, b, out _))
                return true;
        return false;
    }

    /// <summary>
    /// Clips the segment against the brush's planes. Succeeds when some stretch of it lies inside;
    /// it is outside a plane it stays more than <paramref name="outside"/> in front of, so -Epsilon
    /// keeps a segment along a face out and Epsilon lets it in. The fraction and normal are those
    /// of the plane it enters through, or 0 and the reversed direction when it starts inside.
    /// </summary>
    private static bool ClipToBrush(ConvexBrush brush, Vector3 start, Vector3 end, float outside, out float fraction, out Vector3 normal)
    {
        fraction = 0f;
        normal = Vector3.Zero;
        var enter = -1f;
        var leave = 1f;
        var startsInside = true;
        foreach (var (planeNormal, dist) in brush.Planes)
        {
            var d1 = Vector3.Dot(planeNormal, start) - dist;
            var d2 = Vector3.Dot(planeNormal, end) - dist;
            if (d1 > outside && d2 > outside)
                return false;
            if (d1 > -Epsilon)
                startsInside = false;
            if (d1 > d2)
            {
                // Entering through this plane.
                var t = d1 / (d1 - d2);
                if (t > enter)
                {
                    enter = t;
                    normal = planeNormal;
                }
            }
            else if (d1 < d2)
            {
                leave = MathF.Min(leave, d1 / (d1 - d2));
            }
        }
        if (startsInside)
        {
            normal = Vector3.Normalize(start - end);
            return true;
        }
        enter = MathF.Max(enter, 0f);
        if (enter >= leave)
            return false;
        fraction = enter;
        return true;
    }

    private static bool IntersectTriangle(Triangle tri, Vector3 start, Vector3 end, out float fraction)
    {
        fraction = 0f;
        var d1 = Vector3.Dot(tri.Normal, start - tri.A);
        var d2 = Vector3.Dot(tri.Normal, end - tri.A);
        if ((d1 > 0 && d2 > 0) || (d1 < 0 && d2 < 0) || d1 == d2)
            return false;
        fraction = d1 / (d1 - d2);
        var p = start + (end - start) * fraction;
        // The crossing point must lie on the inner side of all three edges.
        return Vector3.Dot(Vector3.Cross(tri.B - tri.A, p - tri.A), tri.Normal) >= -Epsilon
            && Vector3.Dot(Vector3.Cross(tri.C - tri.B, p - tri.B), tri.Normal) >= -Epsilon
            && Vector3.Dot(Vector3.Cross(tri.A - tri.C, p - tri.C), tri.Normal) >= -Epsilon;
    }

    /// <summary>The brush's corners, found where three of its planes meet inside all the others.</summary>
    private static bool BrushBounds((Vector3 Normal, float Dist)[] planes, out Vector3 mins, out Vector3 maxs)
    {
        mins = new Vector3(float.MaxValue);
        maxs = new Vector3(float.MinValue);
        for (var i = 0; i < planes.Length; i++)
            for (var j = i + 1; j < planes.Length; j++)
                for (var k = j + 1; k < planes.Length; k++)
                {
                    var (n1, n2, n3) = (planes[i].Normal, planes[j].Normal, planes[k].Normal);
                    var det = Vector3.Dot(n1, Vector3.Cross(n2, n3));
                    if (MathF.Abs(det) < 1e-6f)
                        continue;
                    var point = (Vector3.Cross(n2, n3) * planes[i].Dist + Vector3.Cross(n3, n1) * planes[j].Dist
                                 + Vector3.Cross(n1, n2) * planes[k].Dist) / det;
                    if (planes.All(p => Vector3.Dot(p.Normal, point) - p.Dist <= 0.1f))
                    {
                        mins = Vector3.Min(mins, point);
                        maxs = Vector3.Max(maxs, point);
                    }
                }
        return mins.X <= maxs.X;
    }

    private void AddBrush(ConvexBrush brush)
    {
        Insert(_brushCells, _brushes.Count, brush.Mins, brush.Maxs);
        _brushes.Add(brush);
    }

    private void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
    {
        var normal = Vector3.Cross(b - a, c - a);
        if (normal.LengthSquared() < 1e-8f)
            return;
        var mins = Vector3.Min(a, Vector3.Min(b, c));
        var maxs = Vector3.Max(a, Vector3.Max(b, c));
        Insert(_triangleCells, _triangles.Count, mins, maxs);
        _triangles.Add(new Triangle(a, b, c, Vector3.Normalize(normal)));
    }

    private void Insert(Dictionary<(int X, int Y), List<int>> cells, int index, Vector3 mins, Vector3 maxs)
    {
        WorldMins = Vector3.Min(WorldMins, mins);
        WorldMaxs = Vector3.Max(WorldMaxs, maxs);
        for (var cy = Cell(mins.Y - 1f); cy <= Cell(maxs.Y + 1f); cy++)
            for (var cx = Cell(mins.X - 1f); cx <= Cell(maxs.X + 1f); cx++)
            {
                if (!cells.TryGetValue((cx, cy), out var list))
                    cells[(cx, cy)] = list = [];
                list.Add(index);
            }
    }

    /// <summary>Each item listed in the cells under the X/Y box, once.</summary>
    private List<int> Candidates(Dictionary<(int X, int Y), List<int>> cells, ref int[] stamps, int count,
                                 float minX, float minY, float maxX, float maxY)
    {
        if (stamps.Length < count)
            stamps = new int[count];
        _stamp++;
        var result = new List<int>();
        for (var cy = Cell(minY); cy <= Cell(maxY); cy++)
            for (var cx = Cell(minX); cx <= Cell(maxX); cx++)
                if (cells.TryGetValue((cx, cy), out var list))
                    foreach (var index in list)
                        if (stamps[index] != _stamp)
                        {
                            stamps[index] = _stamp;
                            result.Add(index);
                        }
        return result;
    }

    private static int Cell(float value) => (int)MathF.Floor(value / CellSize);

    private sealed record ConvexBrush((Vector3 Normal, float Dist)[] Planes, Vector3 Mins, Vector3 Maxs);

    private readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C, Vector3 Normal);
}

/// <summary>The result of <see cref="BspCollision.CastVertical"/>.</summary>
public readonly record struct VerticalHit(bool DidHit, float Z, Vector3 Normal);
