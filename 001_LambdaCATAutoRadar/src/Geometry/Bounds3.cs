/*
 * Computes an axis-aligned box around a set of solids in a remapped frame: X holds the negated
 * source X, Y holds the source Z, and Z holds the source Y. Each solid's extents are found
 * separately, rounded to whole units, and then merged into the running box.
 */
using Lambda.CAT.AutoRadar.Vmf;

namespace Lambda.CAT.AutoRadar.Geometry;

internal sealed class Bounds3
{
    /// <summary>
    /// The infinite starting values let the first solid's extents replace them outright. If no
    /// solid has vertices, the box stays inverted, with min at +infinity and max at -infinity.
    /// </summary>
    public float MinX { get; set; } = float.PositiveInfinity;
    public float MinY { get; set; } = float.PositiveInfinity;
    public float MinZ { get; set; } = float.PositiveInfinity;
    public float MaxX { get; set; } = float.NegativeInfinity;
    public float MaxY { get; set; } = float.NegativeInfinity;
    public float MaxZ { get; set; } = float.NegativeInfinity;

    public static Bounds3 FromSolids(IEnumerable<Solid> solids)
    {
        var bounds = new Bounds3();
        foreach (var solid in solids)
        {
            if (solid.Vertices.Count == 0)
            {
                continue;
            }

            var minX = 999999f;
            var minY = 999999f;
            var minZ = 999999f;
            var maxX = -999999f;
            var maxY = -999999f;
            var maxZ = -999999f;
            foreach (var vertex in solid.Vertices)
            {
                maxX = Round(Math.Max(maxX, vertex.X));
                minY = Round(Math.Min(minY, vertex.Y));
                minZ = Round(Math.Min(minZ, vertex.Z));
                minX = Round(Math.Min(minX, vertex.X));
                maxY = Round(Math.Max(maxY, vertex.Y));
                maxZ = Round(Math.Max(maxZ, vertex.Z));
            }

            // Negating X swaps its ends, so a source X range of -64 to 128 becomes MinX -128 and
            // MaxX 64.
            var max = new Vec3(-minX, maxZ, maxY);
            var min = new Vec3(-maxX, minZ, minY);
            bounds.MaxX = Math.Max(bounds.MaxX, max.X);
            bounds.MaxY = Math.Max(bounds.MaxY, max.Y);
            bounds.MaxZ = Math.Max(bounds.MaxZ, max.Z);
            bounds.MinX = Math.Min(bounds.MinX, min.X);
            bounds.MinY = Math.Min(bounds.MinY, min.Y);
            bounds.MinZ = Math.Min(bounds.MinZ, min.Z);
        }

        return bounds;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static float Round(float value) => MathF.Round(value, MidpointRounding.AwayFromZero);
}
