/*
 * Checks BSP collision and Hammer plane math against worked numbers. The first test writes a small
 * map with BspBuilder, loads it into BspCollision, and probes it with vertical casts, point tests
 * and segment tests that reach brushes, displacement triangles and a ladder brush. The second
 * builds planes from three-point strings and checks their normals, distances and corners.
 */
using System.Numerics;
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.FenmeLix.NavMeshGenerator;
using Plane = Lambda.CAT.AutoRadar.Geometry.Plane;

namespace Lambda.Tests;

public class GeometryTests
{
    [Fact]
    public void CollisionTracesMeetBrushesAndTriangles()
    {
        // A floor slab and a second one touching it at x 256, a ceiling slab 100 above, a ladder
        // brush that stops nothing, and a flat displacement at z 50 standing apart.
        var path = new BspBuilder()
            .Box(0, 0, -16, 256, 256, 0).Box(256, 0, -16, 300, 256, 0).Box(0, 0, 100, 256, 256, 116)
            .Box(300, 0, 0, 316, 256, 128, BspBuilder.Ladder)
            .Displacement(400, 0, 528, 128, 50, (i, j) => 0)
            .Write(Path.Combine(Run.TempDir(), "c.bsp"));
        var world = new BspCollision(BspFile.Load(path));
        // The count is three brushes, not four, because the ladder brush is left out; the bounds
        // below also stop at z 116, under the ladder's top at 128.
        Assert.Equal((3, 32), (world.BrushCount, world.DisplacementTriCount));
        Assert.Equal((new Vector3(0, 0, -16), new Vector3(528, 256, 116)), (world.WorldMins, world.WorldMaxs));

        // Each trace stops at the first surface, its normal facing the start; one that starts inside
        // a brush stops where it starts, and one along the face two brushes share meets their top.
        Assert.Equal(new VerticalHit(true, 0, Vector3.UnitZ), world.CastVertical(128, 128, 90, -50));
        Assert.Equal(new VerticalHit(true, 100, -Vector3.UnitZ), world.CastVertical(128, 128, 10, 200));
        Assert.Equal(new VerticalHit(true, -8, Vector3.UnitZ), world.CastVertical(128, 128, -8, -50));
        Assert.Equal(new VerticalHit(true, 0, Vector3.UnitZ), world.CastVertical(256, 128, 90, -50));
        Assert.Equal(new VerticalHit(true, 50, Vector3.UnitZ), world.CastVertical(464, 64, 90, -50));
        var below = world.CastVertical(464, 64, 0, 90);
        // Cast upward from below, the displacement is still hit, with its normal pointing down; Z
        // is rounded to three places before it is compared.
        Assert.Equal((50f, -1f), (MathF.Round(below.Z, 3), below.Normal.Z));
        Assert.False(world.CastVertical(600, 600, 90, -50).DidHit);
        // At x 308 the cast passes through the ladder brush and hits nothing.
        Assert.False(world.CastVertical(308, 128, 200, 10).DidHit);

        Assert.True(world.IsPointSolid(128, 128, -8));
        // A point exactly on the floor's top face at z 0 counts as outside.
        Assert.False(world.IsPointSolid(128, 128, 0));
        Assert.False(world.IsPointSolid(308, 128, 64));

        Assert.True(world.IsSegmentBlocked(new(-10, 128, -8), new(10, 128, -8)));
        Assert.True(world.IsSegmentBlocked(new(128, 128, 50), new(128, 128, 105)));
        Assert.True(world.IsSegmentBlocked(new(464, 64, 40), new(464, 64, 60)));
        Assert.False(world.IsSegmentBlocked(new(10, 128, 0), new(200, 128, 0)));
        // At z 50 the segment runs between floor and ceiling and through the ladder, so nothing
        // blocks it.
        Assert.False(world.IsSegmentBlocked(new(-10, 128, 50), new(330, 128, 50)));
        Assert.False(world.IsSegmentBlocked(new(464, 64, 51), new(500, 64, 51)));
    }

    [Fact]
    public void VmfPlanesFaceOutOfTheBrush()
    {
        var top = Plane.FromVmf("(-64 64 64) (64 64 64) (64 -64 64)");
        var east = Plane.FromVmf("(64 64 64) (64 64 -64) (64 -64 -64)");
        var north = Plane.FromVmf("(64 64 -64) (64 64 64) (-64 64 64)");
        Assert.Equal((new Vec3(0, 0, 1), new Vec3(1, 0, 0), new Vec3(0, 1, 0)), (top.Normal, east.Normal, north.Normal));
        // The distance is signed: the top plane lies at z 64, so (5, 5, 100) gives 100 - 64 = 36
        // and the origin gives -64.
        Assert.Equal((36f, -64f), (top.Distance(new Vec3(5, 5, 100)), top.Distance(Vec3.Zero)));
        Assert.True(Plane.Intersect(top, east, north, out var corner));
        Assert.Equal(new Vec3(64, 64, 64), corner);
        // Passing the same plane twice leaves no single meeting point, so Intersect returns false.
        Assert.False(Plane.Intersect(top, top, east, out _));
        // ToGl maps (x, y, z) to (-x, z, y).
        Assert.Equal(new Vec3(-1, 3, 2), new Vec3(1, 2, 3).ToGl());
    }
}
