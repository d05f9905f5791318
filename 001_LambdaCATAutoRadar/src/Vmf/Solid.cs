/*
 * Turns a VMF "solid" block into a convex brush. Corners come from intersecting every triple of
 * side planes and keeping points that lie on the same side of all planes within 0.75 units. They
 * are shifted by the owning entity's origin and then shared out to the faces they lie on. From
 * these it emits triangle data and top-down 2D outlines of near-horizontal faces. ComputeVertices
 * must run before ComputeSideVertices, which filters its result.
 */
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.CAT.AutoRadar.Vdf;

namespace Lambda.CAT.AutoRadar.Vmf;

internal sealed class Solid
{
    public List<Side> Sides { get; init; } = [];
    public List<int> VisgroupIds { get; init; } = [];
    public Vec3 Origin { get; init; }
    public List<Vec3> Vertices { get; private set; } = [];

    public static Solid From(KvNode node, Entity? owner)
    {
        // Solids inside an entity are offset by its origin; world solids use zero.
        var origin = owner?.Origin ?? Vec3.Zero;
        var solid = new Solid
        {
            Origin = origin,
            VisgroupIds = Entity.ReadVisgroups(node.Child("editor")).Concat(owner?.VisgroupIds ?? []).Distinct().ToList()
        };

        foreach (var side in node.ChildrenNamed("side"))
            solid.Sides.Add(Side.From(side));

        solid.ComputeVertices();
        solid.ComputeSideVertices();
        return solid;
    }

    public List<float> BuildTriangleData()
    {
        var result = new List<float>();
        foreach (var side in Sides)
        {
            if (side.Vertices.Count < 3)
                continue;

            // Sorting by angle around the centroid lets a fan from vertex 0 cover the convex face:
            // n vertices give n-2 triangles, so a quad yields 2 triangles and 36 floats.
            var ordered = OrderVertices3(side.Vertices, side.Plane.Normal);
            for (var i = 1; i + 1 < ordered.Count; i++)
            {
                Add(result, ordered[0], side.Plane.Normal);
                Add(result, ordered[i], side.Plane.Normal);
                Add(result, ordered[i + 1], side.Plane.Normal);
            }
        }

        return result;
    }

    public IEnumerable<List<Vec2>> HorizontalPolygons()
    {
        foreach (var side in Sides)
        {
            // A normal with |Z| of at least 0.35 lies within about 69.5 degrees of vertical,
            // keeping floors, ceilings and slopes but not walls.
            if (Math.Abs(side.Plane.Normal.Z) < 0.35f)
                continue;

            // Side planes are in brush-local space while Vertices include Origin, so it is taken
            // off before the match.
            var coplanar = Vertices.Where(v => Math.Abs(side.Plane.Distance(v - Origin)) < 0.75f).DistinctBy(v => v.RoundKey()).ToList();
            if (coplanar.Count >= 3)
                yield return OrderPolygon(coplanar.Select(v => new Vec2(v.X, v.Y)).ToList());
        }
    }

    private void ComputeVertices()
    {
        var points = new List<Vec3>();
        for (var a = 0; a < Sides.Count; a++)
        {
            for (var b = a + 1; b < Sides.Count; b++)
            {
                for (var c = b + 1; c < Sides.Count; c++)
                {
                    // Triples for which Plane.Intersect reports no point are skipped.
                    if (!Plane.Intersect(Sides[a].Plane, Sides[b].Plane, Sides[c].Plane, out var point))
                        continue;

                    // Accepting points inside every plane or outside every plane means the test
                    // holds whichever way the normals point.
                    if (Sides.All(side => side.Plane.Distance(point) >= -0.75f) || Sides.All(side => side.Plane.Distance(point) <= 0.75f))
                        points.Add(point + Origin);
                }
            }
        }

        // Corners where more than three planes meet are found once per triple, so rounding keys
        // collapse the repeats.
        Vertices = points.DistinctBy(v => v.RoundKey()).ToList();
    }

    private void ComputeSideVertices()
    {
        foreach (var side in Sides)
            side.Vertices = Vertices.Where(v => Math.Abs(side.Plane.Distance(v - Origin)) < 0.75f).DistinctBy(v => v.RoundKey()).ToList();
    }

    private static List<Vec2> OrderPolygon(List<Vec2> vertices)
    {
        var center = new Vec2(vertices.Average(v => v.X), vertices.Average(v => v.Y));
        // Ordering by atan2 angle around the centroid gives a consistent winding for a convex
        // outline.
        return vertices.OrderBy(v => Math.Atan2(v.Y - center.Y, v.X - center.X)).ToList();
    }

    private static List<Vec3> OrderVertices3(List<Vec3> vertices, Vec3 normal)
    {
        var center = new Vec3(vertices.Average(v => v.X), vertices.Average(v => v.Y), vertices.Average(v => v.Z));
        // The reference axis is Z unless the normal is within about 26 degrees of Z (|Z| of 0.9 or
        // more), so the cross product never vanishes.
        var axisA = Math.Abs(normal.Z) < 0.9f ? Vec3.Cross(normal, new Vec3(0, 0, 1)) : Vec3.Cross(normal, new Vec3(0, 1, 0));
        axisA = axisA.Normalized();
        var axisB = Vec3.Cross(normal, axisA).Normalized();
        return vertices.OrderBy(v =>
        {
            var d = v - center;
            return Math.Atan2(Vec3.Dot(d, axisB), Vec3.Dot(d, axisA));
        }).ToList();
    }

    private static void Add(List<float> output, Vec3 vertex, Vec3 normal)
    {
        // Each vertex adds six floats: converted position, then converted normal.
        var position = vertex.ToGl();
        var outNormal = normal.ToGlNormal();
        output.Add(position.X); output.Add(position.Y); output.Add(position.Z);
        output.Add(outNormal.X); output.Add(outNormal.Y); output.Add(outNormal.Z);
    }
}
