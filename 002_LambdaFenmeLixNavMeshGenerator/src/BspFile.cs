/*
 * Loads a Source Engine BSP map into memory, turns selected lumps into flat arrays of small
 * structs, and answers geometry and entity queries over them. Load reads the whole file, checks
 * the header, reads the 64-entry lump directory, and parses each lump it needs by seeking one
 * shared reader. It keeps the raw bytes and the game lump's location so that GetStaticProps can
 * later parse static props straight from the buffer. GetFaceVertices maps surfedges and edges to
 * vertices, and BuildDisplacementMesh builds on it to rebuild displacement grids.
 * GetWorldBrushIndices walks the node and leaf tree, and the entity helpers scan the Entities text
 * with a quoted key/value regex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator;

/// <summary>
/// Parser for Source Engine BSP v19-21 map geometry lumps.
/// </summary>
public sealed class BspFile
{
    public const uint VbspIdent = 0x50534256; // "VBSP" as little-endian int32
    /// <summary>
    /// Lump numbers are positions in the 64-entry directory that Load reads, not byte offsets.
    /// </summary>
    public const int LumpEntities = 0;
    public const int LumpPlanes = 1;
    public const int LumpVertexes = 3;
    public const int LumpNodes = 5;
    public const int LumpTexinfo = 6;
    public const int LumpFaces = 7;
    public const int LumpLeafs = 10;
    public const int LumpEdges = 12;
    public const int LumpSurfedges = 13;
    public const int LumpModels = 14;
    public const int LumpLeafBrushes = 17;
    public const int LumpBrushes = 18;
    public const int LumpBrushSides = 19;
    public const int LumpDispInfo = 26;
    public const int LumpDispVerts = 33;
    public const int LumpGameLump = 35;

    /// <summary>
    /// Set from the header's second int32; values outside 19-21 only print a warning and loading
    /// continues.
    /// </summary>
    public int Version { get; private set; }
    public long FileSize { get; private set; }

    // ---- data ----
    public Plane[] Planes = [];
    /// <summary>
    /// The arrays are linked by index: Face.FirstEdge indexes SurfEdges, SurfEdges index Edges, and
    /// Edges index Vertexes. They stay empty until Load fills them, so queries on an unloaded
    /// instance see no data.
    /// </summary>
    public Vector3[] Vertexes = [];
    public TexInfo[] TexInfos = [];
    public Face[] Faces = [];
    public Edge[] Edges = [];
    public int[] SurfEdges = [];
    public Model[] Models = [];
    public Brush[] Brushes = [];
    public BrushSide[] BrushSides = [];
    public DispInfo[] DispInfos = [];
    public DispVert[] DispVerts = [];
    public BspNode[] Nodes = [];
    public Leaf[] Leafs = [];
    public ushort[] LeafBrushes = [];
    public string Entities = "";
    /// <summary>
    /// Whole file kept so GetStaticProps can read the game lump by absolute file offset after Load
    /// returns.
    /// </summary>
    private byte[] _raw = [];
    /// <summary>
    /// Copied from the directory without a bounds check; GetStaticProps checks it with InRaw before
    /// use.
    /// </summary>
    private (int Offset, int Length) _gameLump;

    /// <summary>
    /// One directory entry; the fourth int32 of each entry is read and dropped.
    /// </summary>
    private readonly struct LumpDir
    {
        public readonly int Offset, Length, Version;
        public LumpDir(int o, int l, int v) { Offset = o; Length = l; Version = v; }
    }

    /// <summary>
    /// Throws InvalidDataException for a wrong ident or for a lump that falls outside the file; a
    /// file shorter than the header makes BinaryReader throw EndOfStreamException. Each record
    /// count is the lump length divided by the record size, so a trailing partial record is
    /// ignored.
    /// </summary>
    public static BspFile Load(string path)
    {
        var data = File.ReadAllBytes(path);
        var bsp = new BspFile { FileSize = data.Length, _raw = data };
        using var r = new BinaryReader(new MemoryStream(data));

        // BinaryReader reads little-endian, which matches the constant compared here.
        uint ident = r.ReadUInt32();
        if (ident != VbspIdent)
            throw new InvalidDataException($"Not a VBSP file (ident 0x{ident:X8}).");

        bsp.Version = r.ReadInt32();
        if (bsp.Version < 19 || bsp.Version > 21)
            Console.Error.WriteLine($"Warning: BSP version {bsp.Version} is outside the tested range (19-21); attempting to load anyway.");

        // Directory entries are 16 bytes each and start right after the 8-byte header, so entry i
        // is at byte 8 + 16*i. For example, the faces entry (7) is at byte 120.
        var lumps = new LumpDir[64];
        for (int i = 0; i < 64; i++)
        {
            int offset = r.ReadInt32();
            int length = r.ReadInt32();
            int version = r.ReadInt32();
            r.ReadInt32(); // fourCC
            lumps[i] = new LumpDir(offset, length, version);
        }

        // All lumps share one reader; each lump is read after seeking to its offset.
        BinaryReader Lump(int lump, out int length)
        {
            // The sum is taken as long so a huge offset plus length cannot wrap negative and pass
            // the check. A zero-length lump passes the check and yields an empty array.
            var dir = lumps[lump];
            if (dir.Offset < 0 || dir.Length < 0 || (long)dir.Offset + dir.Length > data.Length)
                throw new InvalidDataException($"Lump {lump} (offset {dir.Offset}, length {dir.Length}) lies outside the file.");
            length = dir.Length;
            // Every block below reuses this reader, so each one must finish with its own lump
            // before calling Lump again. The order of blocks does not matter because each one
            // seeks to its own offset.
            r.BaseStream.Position = dir.Offset;
            return r;
        }

        // Planes (20 bytes each)
        {
            var lr = Lump(LumpPlanes, out int len);
            // Example: a length of 200 gives 10 planes, and a length of 205 also gives 10, with
            // the extra 5 bytes unread.
            int count = len / 20;
            bsp.Planes = new Plane[count];
            for (int i = 0; i < count; i++)
            {
                bsp.Planes[i].Normal = ReadVec3(lr);
                bsp.Planes[i].Dist = lr.ReadSingle();
                lr.ReadInt32(); // type
            }
        }

        // Vertexes (12 bytes each)
        {
            var lr = Lump(LumpVertexes, out int len);
            int count = len / 12;
            bsp.Vertexes = new Vector3[count];
            for (int i = 0; i < count; i++)
                bsp.Vertexes[i] = ReadVec3(lr);
        }

        // TexInfo (72 bytes) - we only need flags (NODRAW check)
        {
            var lr = Lump(LumpTexinfo, out int len);
            int count = len / 72;
            bsp.TexInfos = new TexInfo[count];
            for (int i = 0; i < count; i++)
            {
                // 64 skipped bytes plus the two int32 reads make up the 72-byte record.
                lr.BaseStream.Seek(64, SeekOrigin.Current); // skip texVec mats + UVs
                bsp.TexInfos[i].Flags = lr.ReadInt32();
                lr.ReadInt32(); // texdata
            }
        }

        // Faces (56 bytes each in v19-21)
        {
            var lr = Lump(LumpFaces, out int len);
            int count = len / 56;
            bsp.Faces = new Face[count];
            for (int i = 0; i < count; i++)
            {
                // Jumping to startPos + 56 after reading only the first fields keeps the next
                // record aligned no matter how many bytes were read.
                long startPos = lr.BaseStream.Position;
                bsp.Faces[i].PlaneNum = lr.ReadUInt16();
                lr.ReadBytes(2); // side, onNode
                // FirstEdge and NumEdges select a range of SurfEdges, which GetFaceVertices walks.
                bsp.Faces[i].FirstEdge = lr.ReadInt32();
                bsp.Faces[i].NumEdges = lr.ReadInt16();
                bsp.Faces[i].TexInfo = lr.ReadInt16();
                bsp.Faces[i].DispInfo = lr.ReadInt16();
                // skip rest (lightofs, areas, UVs, etc)
                lr.BaseStream.Position = startPos + 56;
            }
        }

        // Edges (4 bytes each)
        {
            var lr = Lump(LumpEdges, out int len);
            int count = len / 4;
            bsp.Edges = new Edge[count];
            for (int i = 0; i < count; i++)
            {
                // Both ends are indices into Vertexes.
                bsp.Edges[i].V0 = lr.ReadUInt16();
                bsp.Edges[i].V1 = lr.ReadUInt16();
            }
        }

        // SurfEdges (4 bytes each)
        {
            var lr = Lump(LumpSurfedges, out int len);
            int count = len / 4;
            // The sign of a surfedge picks the edge direction: GetFaceVertices takes V0 for a
            // positive entry and V1 of the negated index for a negative one.
            bsp.SurfEdges = new int[count];
            for (int i = 0; i < count; i++)
                bsp.SurfEdges[i] = lr.ReadInt32();
        }

        // Models (48 bytes each)
        {
            var lr = Lump(LumpModels, out int len);
            int count = len / 48;
            bsp.Models = new Model[count];
            for (int i = 0; i < count; i++)
            {
                // Three vectors plus three int32 fields make up the 48-byte record, with the
                // origin vector discarded.
                bsp.Models[i].Mins = ReadVec3(lr);
                bsp.Models[i].Maxs = ReadVec3(lr);
                ReadVec3(lr); // origin
                // Only Models[0].HeadNode is used, as the root in GetWorldBrushIndices.
                bsp.Models[i].HeadNode = lr.ReadInt32();
                bsp.Models[i].FirstFace = lr.ReadInt32();
                bsp.Models[i].NumFaces = lr.ReadInt32();
            }
        }

        // Brushes (12 bytes each)
        {
            var lr = Lump(LumpBrushes, out int len);
            int count = len / 12;
            bsp.Brushes = new Brush[count];
            for (int i = 0; i < count; i++)
            {
                // FirstSide and NumSides select a range of BrushSides.
                bsp.Brushes[i].FirstSide = lr.ReadInt32();
                bsp.Brushes[i].NumSides = lr.ReadInt32();
                bsp.Brushes[i].Contents = lr.ReadInt32();
            }
        }

        // BrushSides (8 bytes each)
        {
            var lr = Lump(LumpBrushSides, out int len);
            int count = len / 8;
            bsp.BrushSides = new BrushSide[count];
            for (int i = 0; i < count; i++)
            {
                // 2+2+2+1+1 bytes make up the 8-byte record.
                bsp.BrushSides[i].PlaneNum = lr.ReadUInt16();
                bsp.BrushSides[i].TexInfo = lr.ReadInt16();
                bsp.BrushSides[i].DispInfo = lr.ReadInt16();
                bsp.BrushSides[i].Bevel = lr.ReadByte();
                lr.ReadByte(); // thin
            }
        }

        // DispInfo (176 bytes)
        {
            var lr = Lump(LumpDispInfo, out int len);
            int count = len / 176;
            bsp.DispInfos = new DispInfo[count];
            for (int i = 0; i < count; i++)
            {
                // About 38 bytes are read, then the position jumps to startPos + 176 so the
                // remaining bytes are skipped.
                long startPos = lr.BaseStream.Position;
                bsp.DispInfos[i].StartPosition = ReadVec3(lr);
                bsp.DispInfos[i].DispVertStart = lr.ReadInt32();
                lr.ReadInt32(); // DispTris
                bsp.DispInfos[i].Power = lr.ReadInt32();
                lr.ReadInt32(); // minTess
                lr.ReadSingle(); // smoothingAngle
                lr.ReadInt32(); // contents
                bsp.DispInfos[i].MapFace = lr.ReadUInt16();
                // skip rest
                lr.BaseStream.Position = startPos + 176;
            }
        }

        // DispVerts (20 bytes each)
        {
            var lr = Lump(LumpDispVerts, out int len);
            int count = len / 20;
            bsp.DispVerts = new DispVert[count];
            for (int i = 0; i < count; i++)
            {
                // BuildDisplacementMesh offsets each grid point by Vector * Dist.
                bsp.DispVerts[i].Vector = ReadVec3(lr);
                bsp.DispVerts[i].Dist = lr.ReadSingle();
                lr.ReadSingle(); // alpha
            }
        }

        // Nodes (32 bytes each) - BSP tree, used to determine which brushes
        // actually belong to the world (vs func_brush / func_detail entities).
        {
            var lr = Lump(LumpNodes, out int len);
            int count = len / 32;
            bsp.Nodes = new BspNode[count];
            for (int i = 0; i < count; i++)
            {
                long startPos = lr.BaseStream.Position;
                lr.ReadInt32(); // planenum
                // A non-negative child is a node index; a negative child n stands for leaf -1 - n,
                // which is decoded in GetWorldBrushIndices.
                bsp.Nodes[i].Child0 = lr.ReadInt32();
                bsp.Nodes[i].Child1 = lr.ReadInt32();
                lr.BaseStream.Position = startPos + 32;
            }
        }

        // Leafs (56 bytes each for lump version 0, otherwise 32)
        {
            var dir = lumps[LumpLeafs];
            // The lump version picks the record size. If that size does not divide the length but
            // the other one does, the other is used. Example: length 560 with version 1 starts at
            // 32, 560 % 32 = 16, 560 % 56 = 0, so 56 is used and 10 leaves are read. If neither
            // divides, the first choice stays and the remainder is ignored.
            int leafSize = dir.Version == 0 ? 56 : 32;
            if (dir.Length % leafSize != 0)
            {
                // Fall back to whichever divides evenly
                if (dir.Length % (leafSize == 56 ? 32 : 56) == 0)
                    leafSize = leafSize == 56 ? 32 : 56;
            }
            var lr = Lump(LumpLeafs, out int len);
            int count = len / leafSize;
            bsp.Leafs = new Leaf[count];
            for (int i = 0; i < count; i++)
            {
                long startPos = lr.BaseStream.Position;
                // The leaf-brush range is at byte 24 in both record sizes, so the same skip works
                // for either.
                lr.BaseStream.Seek(24, SeekOrigin.Current); // contents..area
                bsp.Leafs[i].FirstLeafBrush = lr.ReadUInt16();
                bsp.Leafs[i].NumLeafBrushes = lr.ReadUInt16();
                lr.BaseStream.Position = startPos + leafSize;
            }
        }

        // LeafBrushes (2 bytes each)
        {
            var lr = Lump(LumpLeafBrushes, out int len);
            int count = len / 2;
            // Each entry is a brush index; Leaf.FirstLeafBrush and NumLeafBrushes select a range
            // of them.
            bsp.LeafBrushes = new ushort[count];
            for (int i = 0; i < count; i++)
                bsp.LeafBrushes[i] = lr.ReadUInt16();
        }

        // Entities lump (text)
        bsp._gameLump = (lumps[LumpGameLump].Offset, lumps[LumpGameLump].Length);
        {
            // The game lump is only located above, not parsed; GetStaticProps reads it later from
            // _raw.
            var lr = Lump(LumpEntities, out int len);
            byte[] entityData = lr.ReadBytes(len);
            // The text ends at the first zero byte, or at the end of the lump if there is none.
            // ASCII decoding turns any byte above 127 into '?'.
            int nullIdx = Array.IndexOf(entityData, (byte)0);
            bsp.Entities = System.Text.Encoding.ASCII.GetString(entityData, 0, nullIdx < 0 ? entityData.Length : nullIdx);
        }

        return bsp;
    }

    /// <summary>
    /// Reads 12 bytes as x, y, z in that order.
    /// </summary>
    private static Vector3 ReadVec3(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    private bool InRaw(int offset, int length)
    {
        // Uses long for the same reason as the check in Load: a large offset plus length must not
        // wrap.
        return offset >= 0 && length >= 0 && (long)offset + length <= _raw.Length;
    }

    // ---- geometry reconstruction ----

    /// <summary>Get the vertices that make up a face polygon, in surfedge order.</summary>
    public Vector3[] GetFaceVertices(in Face face)
    {
        // Produces one vertex per edge, taking each edge's starting point in travel order.
        // Example: surfedge 7 gives Vertexes[Edges[7].V0], and surfedge -5 gives
        // Vertexes[Edges[5].V1]. No index is checked here, so a bad FirstEdge or edge index throws
        // IndexOutOfRangeException.
        var vertices = new Vector3[face.NumEdges];
        for (int j = 0; j < face.NumEdges; j++)
        {
            int edgeIdx = SurfEdges[face.FirstEdge + j];
            vertices[j] = edgeIdx >= 0
                ? Vertexes[Edges[edgeIdx].V0]
                : Vertexes[Edges[-edgeIdx].V1];
        }
        return vertices;
    }

    /// <summary>
    /// Reconstruct a displacement's triangulated surface from its parent face.
    /// Returns an array of (n x n) grid vertex positions and triangle indices.
    /// </summary>
    public (Vector3[] Vertices, int[] Indices) BuildDisplacementMesh(in DispInfo disp)
    {
        // Returns empty arrays when the face is not a quad, when Power is outside 0..30, or when
        // the grid would run past DispVerts. An out-of-range MapFace throws instead.
        var face = Faces[disp.MapFace];
        var quad = GetFaceVertices(face);

        if (quad.Length != 4)
            return (Array.Empty<Vector3>(), Array.Empty<int>());

        // Find which corner of the quad is closest to the displacement's start position.
        int startCorner = 0;
        float bestDist = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            // The comparison is strict, so on a tie the lower corner index wins.
            float d = Vector3.DistanceSquared(quad[i], disp.StartPosition);
            if (d < bestDist)
            {
                bestDist = d;
                startCorner = i;
            }
        }

        // Reorder so c[0] is the start corner, keeping the face's winding.
        var c = new Vector3[4];
        // Rotation example: with startCorner 2, c holds quad[2], quad[3], quad[0], quad[1].
        for (int i = 0; i < 4; i++)
            c[i] = quad[(startCorner + i) % 4];

        // Checked before SideLength is used, since SideLength shifts 1 left by Power.
        if (disp.Power < 0 || disp.Power > 30)
            return (Array.Empty<Vector3>(), Array.Empty<int>());

        // Example: Power 3 gives n = 9 and 81 vertices. Power 0 still gives n = 2, so n - 1 below
        // is never zero.
        int n = disp.SideLength;
        if (disp.DispVertStart < 0 || disp.DispVertStart + (long)n * n > DispVerts.Length)
            return (Array.Empty<Vector3>(), Array.Empty<int>());

        var vertices = new Vector3[n * n];

        for (int i = 0; i < n; i++)
        {
            // Row i runs from the c0→c1 edge across to the c3→c2 edge, and column j interpolates
            // between those two points. With n = 9, i = 4 gives t = 0.5.
            float t = i / (float)(n - 1);
            var left = Vector3.Lerp(c[0], c[1], t);
            var right = Vector3.Lerp(c[3], c[2], t);

            for (int j = 0; j < n; j++)
            {
                float s = j / (float)(n - 1);
                var basePos = Vector3.Lerp(left, right, s);
                // DispVerts are stored row-major from DispVertStart, in the same i * n + j order
                // as the output.
                var dv = DispVerts[disp.DispVertStart + i * n + j];
                // The base point on the flat quad is pushed along the stored direction by the
                // stored distance.
                vertices[i * n + j] = basePos + dv.Vector * dv.Dist;
            }
        }

        // Two triangles per grid cell.
        var indices = new int[(n - 1) * (n - 1) * 6];
        int idx = 0;
        for (int i = 0; i < n - 1; i++)
        {
            for (int j = 0; j < n - 1; j++)
            {
                // a is the cell's corner at (i, j), b the next column, d the next row and e the
                // diagonal. The triangles a,d,b and b,d,e share the b–d diagonal and have the same
                // winding.
                int a = i * n + j;
                int b = a + 1;
                int d = a + n;
                int e = d + 1;
                indices[idx++] = a; indices[idx++] = d; indices[idx++] = b;
                indices[idx++] = b; indices[idx++] = d; indices[idx++] = e;
            }
        }

        return (vertices, indices);
    }

    /// <summary>
    /// The set of brush indices that are part of the world geometry, found by walking the
    /// BSP node/leaf tree from the world model's head node and collecting each leaf's brushes.
    /// Brushes used only by func_brush / func_detail entities are not part of this set.
    /// </summary>
    public HashSet<int> GetWorldBrushIndices()
    {
        // If any of Models, Nodes or Leafs is empty, every brush index is returned.
        var result = new HashSet<int>();
        if (Models.Length == 0 || Nodes.Length == 0 || Leafs.Length == 0)
        {
            // Fallback: no tree info, treat all brushes as world.
            for (int i = 0; i < Brushes.Length; i++)
                result.Add(i);
            return result;
        }

        // Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack.
        // Node and leaf indices are not bounds-checked.
        var stack = new Stack<int>();
        var visitedNodes = new HashSet<int>();
        stack.Push(Models[0].HeadNode);
        while (stack.Count > 0)
        {
            int n = stack.Pop();
            // Only node indices are tracked, so a node reached twice is expanded once. A leaf can
            // be reached more than once, but the HashSet result drops the duplicate brushes.
            if (n >= 0 && !visitedNodes.Add(n))
                continue;
            if (n < 0)
            {
                // Leaf index is -1 - n
                var leaf = Leafs[-1 - n];
                for (int i = 0; i < leaf.NumLeafBrushes; i++)
                    result.Add(LeafBrushes[leaf.FirstLeafBrush + i]);
            }
            else
            {
                stack.Push(Nodes[n].Child0);
                stack.Push(Nodes[n].Child1);
            }
        }
        return result;
    }

    public struct Plane { public Vector3 Normal; public float Dist; }
    public struct TexInfo { public int Flags; }
    public struct Face
    {
        public ushort PlaneNum;
        public int FirstEdge;
        public short NumEdges;
        public short TexInfo;
        public short DispInfo;
    }
    public struct Edge { public ushort V0, V1; }
    public struct Model
    {
        public Vector3 Mins, Maxs;
        public int HeadNode;
        public int FirstFace, NumFaces;
    }
    public struct Brush { public int FirstSide, NumSides, Contents; }
    public struct BrushSide
    {
        public ushort PlaneNum;
        public short TexInfo, DispInfo;
        public byte Bevel;
    }
    public struct DispInfo
    {
        public Vector3 StartPosition;
        public int DispVertStart;
        public int Power; // 2..4
        public ushort MapFace;
        /// <summary>
        /// Power 2 gives 5 (25 vertices) and Power 4 gives 17 (289 vertices).
        /// </summary>
        public int SideLength => (1 << Power) + 1;
        public int VertCount => SideLength * SideLength;
    }
    public struct DispVert { public Vector3 Vector; public float Dist; }
    public struct BspNode { public int Child0, Child1; }
    public struct Leaf { public ushort FirstLeafBrush, NumLeafBrushes; }

    // ---- entities ----
    public struct PropInstance
    {
        public string Model;            // e.g. "props/chair/model.mdl"
        /// <summary>
        /// Static props store Angles as pitch, yaw, roll; entity props keep the three numbers in
        /// the order they appear in the angles string.
        /// </summary>
        public Vector3 Origin;
        public Vector3 Angles;
        public int Solid;               // 0 none, 2 AABB, 6 VPhysics
        public bool IsStatic;           // from GameLump
    }

    /// <summary>
    /// Parse the GameLump (lump 35) for static props. Returns an empty list if the lump or the two
    /// sub-structures don't look like what we expect. This is a best-effort parse of the
    /// sprp GameLumpHeader_t/StaticPropDictLump_t/StaticPropLump_t layout.
    /// </summary>
    public List<PropInstance> GetStaticProps()
    {
        // The game lump starts with an int32 count followed by 16-byte entries: id at +0, offset
        // at +8, length at +12. Offsets are absolute file positions in _raw. A negative count
        // skips the loop.
        var props = new List<PropInstance>();
        var (offset, length) = _gameLump;
        if (length < 4 || !InRaw(offset, length)) return props;

        int lumpCount = BitConverter.ToInt32(_raw, offset);

        int dictOffset = 0, dictLength = 0;
        for (int i = 0; i < lumpCount; i++)
        {
            int idPos = offset + 4 + i * 16;
            // Stops at the first entry that would extend past the lump. If several entries carry
            // the sprp id, the last one wins.
            if (idPos + 16 > offset + length) break;
            int id = BitConverter.ToInt32(_raw, idPos);
            if (id == 0x73707270) // "sprp"
            {
                dictOffset = BitConverter.ToInt32(_raw, idPos + 8);
                dictLength = BitConverter.ToInt32(_raw, idPos + 12);
            }
        }
        if (dictLength < 4 || !InRaw(dictOffset, dictLength)) return props;
        int dictEnd = dictOffset + dictLength;

        // --- dict (StaticPropDictLump_t) ---
        int p = dictOffset;
        int dictEntries = BitConverter.ToInt32(_raw, p); p += 4;
        // Each model name takes 128 bytes. Example: dictLength 260 leaves 256 bytes after the
        // count, so at most 2 names are allowed.
        if (dictEntries < 0 || dictEntries > (dictEnd - p) / 128) return props;
        var modelNames = new string[dictEntries];
        for (int i = 0; i < dictEntries; i++)
        {
            // A name ends at its first zero byte within the 128-byte slot, or uses the full slot
            // if there is none.
            int end = Array.IndexOf<byte>(_raw, 0, p, 128);
            modelNames[i] = System.Text.Encoding.ASCII.GetString(_raw, p, (end < 0 ? p + 128 : end) - p);
            p += 128;
        }
        if (dictEnd - p < 4) return props;
        // The leaf list is an int32 count followed by one ushort per entry; it is skipped after
        // its bounds are checked.
        int leafCount = BitConverter.ToInt32(_raw, p);
        if (leafCount < 0 || leafCount > (dictEnd - p - 4) / 2) return props;
        p += 4 + leafCount * 2;
        if (dictEnd - p < 4) return props;
        int propEntries = BitConverter.ToInt32(_raw, p);
        p += 4;
        if (propEntries <= 0) return props;

        // --- entries (StaticPropLump_t) ---
        int remaining = dictEnd - p;
        // The record size is inferred by dividing the remaining bytes by the count. Example: 1200
        // bytes for 20 props gives 60-byte records. Only the first 31 bytes are read, so a size of
        // 32 or more keeps every read inside the record.
        int entrySize = remaining / propEntries;
        if (entrySize < 32) return props; // unknown/incompatible, bail

        for (int i = 0; i < propEntries; i++)
        {
            int e = p + i * entrySize;
            float ox = BitConverter.ToSingle(_raw, e + 0);
            float oy = BitConverter.ToSingle(_raw, e + 4);
            float oz = BitConverter.ToSingle(_raw, e + 8);
            float pitch = BitConverter.ToSingle(_raw, e + 12);
            float yaw = BitConverter.ToSingle(_raw, e + 16);
            float roll = BitConverter.ToSingle(_raw, e + 20);
            // The index is read unsigned, so only the upper bound needs checking; out-of-range
            // props are skipped rather than failing the parse.
            int dictIndex = BitConverter.ToUInt16(_raw, e + 24);
            int solid = _raw[e + 30];

            if (dictIndex >= dictEntries) continue;
            props.Add(new PropInstance
            {
                Model = modelNames[dictIndex],
                Origin = new Vector3(ox, oy, oz),
                Angles = new Vector3(pitch, yaw, roll),
                Solid = solid,
                IsStatic = true,
            });
        }
        return props;
    }

    /// <summary>
    /// Scan the entity string for prop_physics / prop_dynamic entities with a .mdl model
    /// that are not explicitly non-solid.
    /// </summary>
    public List<PropInstance> GetEntityProps()
    {
        // Splitting on '}' leaves each entity's quoted pairs in its own piece, and a key repeated
        // within an entity keeps its last value. Class prefixes match case-sensitively, so names
        // such as prop_physics_multiplayer qualify. Only a solid value of exactly "0" excludes an
        // entity; a missing or other value still gets Solid 6.
        var props = new List<PropInstance>();
        // The key must be non-empty and the value may be empty; whitespace between the two quoted
        // strings is allowed.
        var pairRx = new System.Text.RegularExpressions.Regex(@"""([^""]+)""\s+""([^""]*)""");

        foreach (var block in Entities.Split('}'))
        {
            string? classname = null, model = null, solidStr = null, originStr = null, anglesStr = null;
            foreach (System.Text.RegularExpressions.Match pair in pairRx.Matches(block))
            {
                switch (pair.Groups[1].Value)
                {
                    case "classname": classname = pair.Groups[2].Value; break;
                    case "model": model = pair.Groups[2].Value; break;
                    case "solid": solidStr = pair.Groups[2].Value; break;
                    case "origin": originStr = pair.Groups[2].Value; break;
                    case "angles": anglesStr = pair.Groups[2].Value; break;
                }
            }

            if (classname is null || model is null) continue;
            if (!(classname.StartsWith("prop_physics", StringComparison.Ordinal)
                || classname.StartsWith("prop_dynamic", StringComparison.Ordinal)))
                continue;
            if (!model.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)) continue;
            if (solidStr == "0") continue; // explicitly non-solid

            props.Add(new PropInstance
            {
                Model = model.Replace('\\', '/'),
                Origin = ParseVec(originStr),
                Angles = ParseVec(anglesStr),
                Solid = 6, // VPhysics
                IsStatic = false,
            });
        }
        return props;
    }

    /// <summary>
    /// Returns zero for null, for anything other than exactly three space-separated tokens, or for
    /// any token that fails to parse. Example: "10 -20 5.5" gives (10, -20, 5.5). The invariant
    /// culture keeps '.' as the decimal point in every locale. Only spaces separate tokens, so tabs
    /// leave a token unparsable.
    /// </summary>
    internal static Vector3 ParseVec(string? s)
    {
        if (s is null) return Vector3.Zero;
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
            ? new Vector3(x, y, z) : Vector3.Zero;
    }

    /// <summary>Extract just the origin= of every entity in the entity lump.</summary>
    public List<(string Classname, Vector3 Origin)> GetEntityOrigins()
    {
        // Every entity with a classname is returned in lump order, including duplicates. The
        // origin stays zero if it is missing or malformed, using the same three-token rule as
        // ParseVec.
        var result = new List<(string, Vector3)>();
        // Simple KeyValues scan - entities are delimited by braces.
        var blocks = Entities.Split('}');
        foreach (var block in blocks)
        {
            string? classname = null;
            var origin = Vector3.Zero;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(block, @"""([^""]+)""\s+""([^""]*)"""))
            {
                string key = m.Groups[1].Value, val = m.Groups[2].Value;
                if (key == "classname") classname = val;
                else if (key == "origin")
                {
                    var parts = val.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                        && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                        origin = new Vector3(x, y, z);
                }
            }
            if (classname is not null)
                result.Add((classname, origin));
        }
        return result;
    }
}
