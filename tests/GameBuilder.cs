using System.Numerics;
using System.Text;

namespace Lambda.Tests;

/// <summary>
/// Writes the stand-in game content: a box-shaped prop model (.mdl hull, .phy collision, .vvd
/// vertices, .dx90.vtx strips) packed into a version 2 VPK with one numbered archive.
/// </summary>
public static class GameBuilder
{
    public static readonly Vector3 BoxMins = new(-20, -20, 0), BoxMaxs = new(20, 20, 40);

    /// <summary>The .mdl hull box is a little larger than the collision box, so a test can tell which one a prop used.</summary>
    public static readonly Vector3 HullMins = new(-24, -24, 0), HullMaxs = new(24, 24, 48);

    /// <summary>The four files of models/props/box, where each is kept: in the _dir.vpk or in _000, with preload bytes.</summary>
    public static (byte[] Dir, byte[] Archive) SampleVpk() => Vpk(
        ("models/props/box.mdl", Mdl(), false, 0),
        ("models/props/box.phy", Phy(), true, 0),
        ("models/props/box.vvd", Vvd(), false, 16),
        ("models/props/box.dx90.vtx", Vtx(), true, 0));

    /// <summary>The box's corners: bit 0 picks max X, bit 1 max Y, bit 2 max Z.</summary>
    private static Vector3 Corner(int i) => new((i & 1) == 0 ? BoxMins.X : BoxMaxs.X, (i & 2) == 0 ? BoxMins.Y : BoxMaxs.Y, (i & 4) == 0 ? BoxMins.Z : BoxMaxs.Z);

    /// <summary>Each face's corners, counter-clockwise seen from outside, and its outward normal.</summary>
    private static readonly (int[] Corners, Vector3 Normal)[] Faces =
    [
        ([0, 2, 3, 1], -Vector3.UnitZ), ([4, 5, 7, 6], Vector3.UnitZ), ([0, 1, 5, 4], -Vector3.UnitY),
        ([2, 6, 7, 3], Vector3.UnitY), ([0, 4, 6, 2], -Vector3.UnitX), ([1, 3, 7, 5], Vector3.UnitX),
    ];

    public static byte[] Mdl() => Bytes(w =>
    {
        w.Write(Encoding.ASCII.GetBytes("IDST")); w.Write(48); w.Write(0);
        var name = new byte[64];
        Encoding.ASCII.GetBytes("props/box.mdl").CopyTo(name, 0);
        w.Write(name); w.Write(160); w.Write(new byte[24]);
        Vec(w, HullMins); Vec(w, HullMaxs); w.Write(new byte[32]);
    });

    /// <summary>One VPHY solid: header, one ledge with the box's twelve triangles, its points, and a one-leaf ledge tree.</summary>
    public static byte[] Phy() => Bytes(w =>
    {
        w.Write(16); w.Write(0); w.Write(1); w.Write(0);
        w.Write(28 + 412);
        w.Write(Encoding.ASCII.GetBytes("VPHY")); w.Write((short)0x100); w.Write((short)0); w.Write(412); w.Write(new byte[16]);
        // Body: 48-byte compact surface header with the ledge tree root at body offset 384.
        w.Write(new byte[32]); w.Write(384); w.Write(new byte[12]);
        // Ledge at body offset 48; its points start 208 bytes further on.
        w.Write(208); w.Write(0); w.Write(0); w.Write((ushort)12); w.Write((ushort)0);
        foreach (var (corners, _) in Faces)
            foreach (var tri in new[] { (corners[0], corners[1], corners[2]), (corners[0], corners[2], corners[3]) })
            {
                w.Write(0);
                foreach (var p in new[] { tri.Item1, tri.Item2, tri.Item3 }) { w.Write((ushort)p); w.Write((ushort)0); }
            }
        for (var i = 0; i < 8; i++)
        {
            // Inches, Z up, to metres, Y up: (x, y, z) -> (x, -z, y).
            var c = Corner(i) / 39.37008f;
            Vec(w, new Vector3(c.X, -c.Z, c.Y)); w.Write(0);
        }
        // The tree's one leaf points back to the ledge.
        w.Write(0); w.Write(48 - 384); w.Write(new byte[20]);
    });

    /// <summary>24 vertices, four a face with the face's normal.</summary>
    public static byte[] Vvd() => Bytes(w =>
    {
        w.Write(Encoding.ASCII.GetBytes("IDSV")); w.Write(4); w.Write(0); w.Write(1);
        w.Write(24); w.Write(new byte[28]); w.Write(0); w.Write(0); w.Write(64); w.Write(0);
        foreach (var (corners, normal) in Faces)
            foreach (var c in corners)
            {
                w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0); Vec(w, Corner(c)); Vec(w, normal); w.Write(0f); w.Write(0f);
            }
    });

    /// <summary>
    /// The box's faces split evenly over body parts, each with one model, LOD, mesh, strip group
    /// and strip; a strip group numbers its vertices from 0, as its own mesh does.
    /// </summary>
    public static byte[] Vtx(int parts = 1) => Bytes(w =>
    {
        w.Write(7); w.Write(24); w.Write((ushort)53); w.Write((ushort)9); w.Write(3); w.Write(0); w.Write(1); w.Write(0);
        w.Write(parts); w.Write(36);
        int faces = 6 / parts, vertices = faces * 4, indices = faces * 6;
        int block = 29 + 25 + 9 * vertices + 2 * indices + 27;
        for (var p = 0; p < parts; p++)
        {
            w.Write(1); w.Write(8 * (parts - p) + block * p); // body part p: its model is block p
        }
        for (var p = 0; p < parts; p++)
        {
            w.Write(1); w.Write(8);            // model: its LOD follows
            w.Write(1); w.Write(12); w.Write(0f); // LOD: its mesh follows
            w.Write(1); w.Write(9); w.Write((byte)0); // mesh: its strip group follows
            // Strip group: its vertices, indices and one strip follow.
            w.Write(vertices); w.Write(25); w.Write(indices); w.Write(25 + 9 * vertices); w.Write(1); w.Write(25 + 9 * vertices + 2 * indices); w.Write((byte)0);
            for (var v = 0; v < vertices; v++)
            {
                w.Write(new byte[4]); w.Write((ushort)v); w.Write(new byte[3]);
            }
            for (var f = 0; f < faces; f++)
                foreach (var i in new[] { 0, 1, 2, 0, 2, 3 })
                    w.Write((ushort)(f * 4 + i));
            w.Write(indices); w.Write(0); w.Write(vertices); w.Write(0); w.Write(new byte[11]);
        }
    });

    /// <summary>A version 2 VPK: each file's data is kept after the tree or in archive 000, its first bytes preloaded.</summary>
    public static (byte[] Dir, byte[] Archive) Vpk(params (string Path, byte[] Data, bool InArchive, int Preload)[] files)
    {
        var embedded = new MemoryStream();
        var archive = new MemoryStream();
        var tree = Bytes(w =>
        {
            foreach (var byExt in files.GroupBy(f => f.Path[(f.Path.LastIndexOf('.') + 1)..]))
            {
                Str(w, byExt.Key);
                foreach (var byDir in byExt.GroupBy(f => Path.GetDirectoryName(f.Path)!.Replace('\\', '/')))
                {
                    Str(w, byDir.Key);
                    foreach (var (path, data, inArchive, preload) in byDir)
                    {
                        var target = inArchive ? archive : embedded;
                        Str(w, Path.GetFileName(path)[..^(byExt.Key.Length + 1)]);
                        w.Write(0u); w.Write((ushort)preload); w.Write((ushort)(inArchive ? 0 : 0x7FFF));
                        w.Write((uint)target.Position); w.Write((uint)(data.Length - preload)); w.Write((ushort)0xFFFF);
                        w.Write(data[..preload]);
                        target.Write(data, preload, data.Length - preload);
                    }
                    Str(w, "");
                }
                Str(w, "");
            }
            Str(w, "");
        });
        var dir = Bytes(w =>
        {
            w.Write(0x55AA1234u); w.Write(2u); w.Write((uint)tree.Length);
            w.Write((uint)embedded.Length); w.Write(0u); w.Write(0u); w.Write(0u);
            w.Write(tree); w.Write(embedded.ToArray());
        });
        return (dir, archive.ToArray());
    }

    private static void Str(BinaryWriter w, string s)
    {
        w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0);
    }

    public static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        write(writer);
        writer.Flush();
        return stream.ToArray();
    }

    public static void Vec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
    }
}
