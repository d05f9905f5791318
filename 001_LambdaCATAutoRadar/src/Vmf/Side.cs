/*
 * One brush face from a VMF "side" block: a plane from its "plane" string, a material name, and
 * corner vertices that Solid assigns later.
 */
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.CAT.AutoRadar.Vdf;

namespace Lambda.CAT.AutoRadar.Vmf;

internal sealed class Side
{
    public Plane Plane { get; }
    public string Texture { get; }
    public List<Vec3> Vertices { get; set; } = [];

    private Side(Plane plane, string texture)
    {
        Plane = plane;
        Texture = texture;
    }

    public static Side From(KvNode node)
    {
        var plane = Plane.FromVmf(node.GetString("plane", ""));
        return new Side(plane, node.GetString("material", ""));
    }
}
