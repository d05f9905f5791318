/*
 * Gathers brushes, displacements, entity text and static props through chained calls into lists
 * whose records point at each other by position, which is why each add takes the needed counts
 * before appending. Build turns each list into one lump's little-endian bytes with
 * GameBuilder.Bytes and Vec, and places the lumps after the header in index order. It holds lump
 * 35 back to the end because its contents need their own absolute offset. Build only reads the
 * lists, so it can run again after more additions.
 */
using System.Numerics;
using System.Text;
using static Lambda.Tests.GameBuilder;

namespace Lambda.Tests;

/// <summary>
/// Writes a small VBSP (version 20) holding only the lumps that BspFile.Load reads: brushes with
/// their planes, displacements with their faces, one BSP node over two leafs, the entity text and
/// a game lump with static props.
/// </summary>
public sealed class BspBuilder
{
    /// <summary>
    /// Contents values for Box and Brush; Solid is also the fixed flags word written into every
    /// displacement record.
    /// </summary>
    public const int Solid = 0x1, Ladder = 0x20000000;

    private readonly List<(Vector3 Normal, float Dist)> _planes = [];
    private readonly List<(int FirstSide, int NumSides, int Contents)> _brushes = [];
    private readonly List<int> _brushSides = [];
    private readonly List<Vector3> _vertexes = [];
    private readonly List<int> _surfEdges = [];
    private readonly List<(int PlaneNum, int FirstEdge, int DispInfo)> _faces = [];
    private readonly List<(Vector3 Start, int VertStart, int Power, int Face)> _dispInfos = [];
    private readonly List<(Vector3 Vector, float Dist)> _dispVerts = [];
    private readonly List<(string Model, Vector3 Origin, Vector3 Angles, byte Solid)> _staticProps = [];
    private readonly StringBuilder _entities = new();

    /// <summary>
    /// Each side's normal points outward and its distance is the coordinate along that normal, so
    /// the min faces negate both: x0 = -10 gives (-X, 10), and -(-10) = 10 holds on the plane.
    /// </summary>
    public BspBuilder Box(float x0, float y0, float z0, float x1, float y1, float z1, int contents = Solid)
        => Brush(contents, (Vector3.UnitX, x1), (-Vector3.UnitX, -x0), (Vector3.UnitY, y1), (-Vector3.UnitY, -y0),
                 (Vector3.UnitZ, z1), (-Vector3.UnitZ, -z0));

    public BspBuilder Brush(int contents, params (Vector3 Normal, float Dist)[] planes)
    {
        _brushes.Add((_brushSides.Count, planes.Length, contents));
        foreach (var plane in planes)
        {
            _brushSides.Add(_planes.Count);
            // Normal and distance are divided by the same length, so the plane stays where it was:
            // ((2, 0, 0), 8) becomes ((1, 0, 0), 4), the plane x = 4.
            _planes.Add((Vector3.Normalize(plane.Normal), plane.Dist / plane.Normal.Length()));
        }
        return this;
    }

    /// <summary>A power-2 displacement on the flat quad (x0, y0)-(x1, y1) at z, lifted by height(i, j).</summary>
    public BspBuilder Displacement(float x0, float y0, float x1, float y1, float z, Func<int, int, float> height)
    {
        // The plane, surfedge and dispinfo indices are counts taken before this face's own entries
        // are added, so each points at what is appended next.
        _faces.Add((_planes.Count, _surfEdges.Count, _dispInfos.Count));
        _planes.Add((Vector3.UnitZ, z));
        foreach (var corner in new[] { new Vector3(x0, y0, z), new Vector3(x0, y1, z), new Vector3(x1, y1, z), new Vector3(x1, y0, z) })
        {
            // Edge i runs from vertex i to vertex i + 1 of this face.
            _surfEdges.Add(_vertexes.Count);
            _vertexes.Add(corner);
        }
        // Power 2 means 5 by 5 vertices, the 25 entries below; the face index is the face just
        // added.
        _dispInfos.Add((new Vector3(x0, y0, z), _dispVerts.Count, 2, _faces.Count - 1));
        for (var i = 0; i < 5; i++)
            for (var j = 0; j < 5; j++)
                _dispVerts.Add((Vector3.UnitZ, height(i, j)));
        return this;
    }

    public BspBuilder Entity(params string[] keyValues)
    {
        _entities.Append("{\n");
        // Pairs are read as key then value; a lone trailing key is dropped.
        for (var i = 0; i + 1 < keyValues.Length; i += 2)
            _entities.Append($"\"{keyValues[i]}\" \"{keyValues[i + 1]}\"\n");
        _entities.Append("}\n");
        return this;
    }

    public BspBuilder StaticProp(string model, Vector3 origin, Vector3 angles, byte solid)
    {
        _staticProps.Add((model, origin, angles, solid));
        return this;
    }

    public byte[] Build()
    {
        var lumps = new byte[64][];
        // 20 bytes a plane: normal, distance and a zero int.
        lumps[1] = Bytes(w => { foreach (var (n, d) in _planes) { Vec(w, n); w.Write(d); w.Write(0); } });
        lumps[3] = Bytes(w => { foreach (var v in _vertexes) Vec(w, v); });
        lumps[6] = new byte[72];
        lumps[7] = Bytes(w =>
        {
            foreach (var (plane, firstEdge, disp) in _faces)
            {
                // 56 bytes a face: plane, zero, first surfedge, four edges, zero, the dispinfo
                // index and 42 zero bytes.
                w.Write((ushort)plane); w.Write((short)0); w.Write(firstEdge); w.Write((short)4);
                w.Write((short)0); w.Write((short)disp); w.Write(new byte[42]);
            }
        });
        lumps[12] = Bytes(w =>
        {
            // Edge 0 is unused, as in a compiled map; edge k + 1 joins surfedge vertex k to the next of its face.
            w.Write(0);
            for (var k = 0; k < _surfEdges.Count; k++)
            {
                w.Write((ushort)_surfEdges[k]);
                // k - k % 4 is the face's first surfedge and (k + 1) % 4 wraps within the face: k
                // = 3 gives 0, closing the quad, and k = 5 gives 6.
                w.Write((ushort)_surfEdges[k - k % 4 + (k + 1) % 4]);
            }
        });
        // Surfedge k uses edge k + 1 in its stored direction, skipping the unused edge 0.
        lumps[13] = Bytes(w => { for (var k = 0; k < _surfEdges.Count; k++) w.Write(k + 1); });
        lumps[14] = Bytes(w => { Vec(w, new Vector3(-16384)); Vec(w, new Vector3(16384)); Vec(w, Vector3.Zero); w.Write(0); w.Write(0); w.Write(0); });
        // Children -1 and -2 encode leafs 0 and 1 as -(leaf + 1).
        lumps[5] = Bytes(w => { w.Write(0); w.Write(-1); w.Write(-2); w.Write(new byte[20]); });
        lumps[10] = Bytes(w =>
        {
            // 32-byte leafs: leaf 0 lists every brush starting at leafbrush 0, and leaf 1 lists
            // none.
            foreach (var count in new[] { _brushes.Count, 0 })
            {
                w.Write(new byte[24]); w.Write((ushort)0); w.Write((ushort)count); w.Write(new byte[4]);
            }
        });
        lumps[17] = Bytes(w => { for (var b = 0; b < _brushes.Count; b++) w.Write((ushort)b); });
        lumps[18] = Bytes(w => { foreach (var (first, num, contents) in _brushes) { w.Write(first); w.Write(num); w.Write(contents); } });
        lumps[19] = Bytes(w => { foreach (var plane in _brushSides) { w.Write((ushort)plane); w.Write((short)0); w.Write((short)-1); w.Write((short)0); } });
        lumps[26] = Bytes(w =>
        {
            foreach (var (start, vertStart, power, face) in _dispInfos)
            {
                Vec(w, start); w.Write(vertStart); w.Write(0); w.Write(power); w.Write(0); w.Write(0f); w.Write(Solid);
                w.Write((ushort)face); w.Write(new byte[138]);
            }
        });
        lumps[33] = Bytes(w => { foreach (var (v, d) in _dispVerts) { Vec(w, v); w.Write(d); w.Write(0f); } });
        lumps[0] = Encoding.ASCII.GetBytes(_entities + "\0");

        // 8 bytes for magic and version, 16 for each of 64 lump entries, and 4 for the map
        // revision: 1036.
        const int headerSize = 8 + 64 * 16 + 4;
        var offsets = new int[64];
        var position = headerSize;
        for (var i = 0; i < 64; i++)
        {
            // Skipping 35 keeps the other lumps contiguous in index order, matching the write loop
            // below.
            if (i == 35)
                continue;
            offsets[i] = position;
            position += lumps[i]?.Length ?? 0;
        }
        // The game lump comes last, since its sub-lump offsets are absolute.
        offsets[35] = position;
        lumps[35] = GameLump(position);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("VBSP"));
        writer.Write(20);
        for (var i = 0; i < 64; i++)
        {
            // Offset, length, a version of 1 only for lump 10, and a zero int.
            writer.Write(offsets[i]); writer.Write(lumps[i]?.Length ?? 0); writer.Write(i == 10 ? 1 : 0); writer.Write(0);
        }
        writer.Write(1);
        for (var i = 0; i < 64; i++)
            if (i != 35)
                writer.Write(lumps[i] ?? []);
        writer.Write(lumps[35]);
        return stream.ToArray();
    }

    public string Write(string path)
    {
        File.WriteAllBytes(path, Build());
        return path;
    }

    private byte[] GameLump(int offset)
    {
        if (_staticProps.Count == 0)
            return Bytes(w => w.Write(0));
        // Distinct keeps first-seen order, so IndexOf on this list gives each prop's dictionary
        // index.
        var models = _staticProps.Select(p => p.Model).Distinct().ToList();
        var sprp = Bytes(w =>
        {
            w.Write(models.Count);
            foreach (var model in models)
            {
                var name = new byte[128];
                // A name longer than 128 ASCII bytes makes CopyTo throw ArgumentException.
                Encoding.ASCII.GetBytes(model).CopyTo(name, 0);
                w.Write(name);
            }
            w.Write(0);
            w.Write(_staticProps.Count);
            foreach (var (model, origin, angles, solid) in _staticProps)
            {
                // StaticPropLump_t version 6: 64 bytes.
                Vec(w, origin); Vec(w, angles); w.Write((ushort)models.IndexOf(model)); w.Write((ushort)0); w.Write((ushort)0);
                // 12 + 12 + 2 + 2 + 2 + 1 + 1 + 4 + 4 + 4 + 12 + 4 + 2 + 2 = 64, with the lighting
                // origin set to the origin and a scale of 1.
                w.Write(solid); w.Write((byte)0); w.Write(0); w.Write(0f); w.Write(0f); Vec(w, origin); w.Write(1f);
                w.Write((ushort)0); w.Write((ushort)0);
            }
        });
        return Bytes(w =>
        {
            w.Write(1);
            // One 16-byte entry follows the 4-byte count, so the prop data starts at offset + 20,
            // an absolute file position.
            w.Write(0x73707270); w.Write((ushort)0); w.Write((ushort)6); w.Write(offset + 20); w.Write(sprp.Length);
            w.Write(sprp);
        });
    }
}
