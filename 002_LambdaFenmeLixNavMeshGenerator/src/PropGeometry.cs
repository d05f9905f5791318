/*
 * Converts map props into world-space collision triangles. Build skips props whose Solid is 0. It
 * loads each model's local triangles once per (lowercased model, solid type) pair, then rotates
 * them by the prop's angles and offsets them by its origin. Each solid prop yields one triangle
 * group in SolidInstances, and all groups are also appended to Triangles.
 */
namespace Lambda.FenmeLix.NavMeshGenerator;

using System.Numerics;

/// <summary>
/// Collision-triangle source for static and entity props: loads each prop model from the game
/// (via <see cref="GameContent"/>), transforms its collision mesh by the prop's origin and
/// angles, and returns world-space triangles for the collision model and the JSON export.
/// </summary>
public static class PropGeometry
{
    public sealed class Result
    {
        public int SolidProps;
        public int SkippedNonSolid;
        public int UnresolvedProps;
        public readonly List<(Vector3 A, Vector3 B, Vector3 C)> Triangles = new();
        /// <summary>One world-space triangle group per solid prop instance.</summary>
        public readonly List<List<(Vector3 A, Vector3 B, Vector3 C)>> SolidInstances = new();
        public readonly HashSet<string> UnresolvedModels = new(StringComparer.OrdinalIgnoreCase);
    }

    public static Result Build(IEnumerable<BspFile.PropInstance> props, GameContent content)
    {
        var result = new Result();
        // Failed loads are cached as null as well, so a missing model is looked up only once and
        // every later use is counted as unresolved.
        var cache = new Dictionary<(string Model, int Solid), List<(Vector3, Vector3, Vector3)>?>();

        foreach (var prop in props)
        {
            if (prop.Solid == 0)
            {
                result.SkippedNonSolid++;
                continue;
            }
            // The key is lowercased, so the same model spelled in different case shares one cache
            // entry. UnresolvedModels also ignores case.
            var key = (prop.Model.ToLowerInvariant(), prop.Solid);
            if (!cache.TryGetValue(key, out var local))
                cache[key] = local = LoadModelTriangles(prop.Model, prop.Solid, content);
            if (local == null)
            {
                result.UnresolvedProps++;
                result.UnresolvedModels.Add(prop.Model);
                continue;
            }
            result.SolidProps++;

            float[,] m = AngleMatrix(prop.Angles);
            var world = new List<(Vector3, Vector3, Vector3)>(local.Count);
            foreach (var (a, b, c) in local)
            {
                // Each vertex is rotated in model space first and then translated by the origin,
                // which keeps rotation about the prop's own pivot.
                world.Add((prop.Origin + Transform(m, a),
                           prop.Origin + Transform(m, b),
                           prop.Origin + Transform(m, c)));
            }
            result.SolidInstances.Add(world);
            result.Triangles.AddRange(world);
        }
        return result;
    }

    private static List<(Vector3, Vector3, Vector3)>? LoadModelTriangles(string modelPath, int solidType, GameContent content)
    {
        string logical = modelPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)
            ? modelPath[..^4] : modelPath;
        var tris = new List<(Vector3, Vector3, Vector3)>();

        // If the .phy is missing or fails to parse, the result is null. There is no fallback to
        // the hull box.
        if (solidType == 6) // SOLID_VPHYSICS: use the .phy
        {
            byte[]? phy = content.ReadFile(logical + ".phy");
            if (phy != null && StudioModel.TryGetPhyTriangles(phy, tris, out _))
                return tris;
            return null;
        }
        // Any solid type other than 2, 3, 4 or 6 returns null and is reported as unresolved.
        if (solidType is 2 or 3 or 4) // SOLID_BBOX / OBB / OBB_YAW: use the model hull box
        {
            byte[]? mdl = content.ReadFile(logical + ".mdl");
            if (mdl != null && StudioModel.TryGetHullBox(mdl, out var mins, out var maxs))
            {
                StudioModel.AddBoxTriangles(mins, maxs, tris);
                return tris;
            }
        }
        return null;
    }

    // Source engine AngleMatrix (pitch Y, yaw Z, roll X), degrees -> radians.
    private static float[,] AngleMatrix(Vector3 angles)
    {
        // Angles are pitch in X, yaw in Y and roll in Z. For example, yaw 90 alone gives the rows
        // {0,-1,0}, {1,0,0}, {0,0,1}, which maps (1,0,0) to (0,1,0).
        float angle = angles.X * MathF.PI / 180f;
        float sp = MathF.Sin(angle), cp = MathF.Cos(angle);
        angle = angles.Y * MathF.PI / 180f;
        float sy = MathF.Sin(angle), cy = MathF.Cos(angle);
        angle = angles.Z * MathF.PI / 180f;
        float sr = MathF.Sin(angle), cr = MathF.Cos(angle);

        return new float[,]
        {
            { cp * cy, sr * sp * cy - cr * sy, cr * sp * cy + sr * sy },
            { cp * sy, sr * sp * sy + cr * cy, cr * sp * sy - sr * cy },
            { -sp, sr * cp, cr * cp },
        };
    }

    /// <summary>
    /// This is the row-major matrix times column vector, so component i of the result is row i of m
    /// dotted with v.
    /// </summary>
    private static Vector3 Transform(float[,] m, Vector3 v)
        => new(m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z,
               m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z,
               m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
}
