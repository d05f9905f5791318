namespace Lambda.FenmeLix.NavMeshGenerator;

using System.Numerics;

/// <summary>
/// Minimal reader for Source prop models, used only for collision geometry:
/// <c>.phy</c> compact surface physics and the MDL hull box.
/// </summary>
public static class StudioModel
{
    // Source/Havok units are meters; BSP coordinates are Hammer units (inches).
    private const float MetersToInches = 39.37008f;

    /// <summary>The model's collision hull box from mstudiohdr_t (local space, inches).</summary>
    public static bool TryGetHullBox(byte[] mdl, out Vector3 mins, out Vector3 maxs)
    {
        mins = maxs = default;
        // Needs the header through the hull box fields (ending at byte 128) and the "IDST" magic.
        if (mdl.Length < 152 || BitConverter.ToUInt32(mdl, 0) != 0x54534449) // "IDST"
            return false;
        mins = ReadVec(mdl, 104);
        maxs = ReadVec(mdl, 116);
        // A degenerate or inverted box counts as no hull.
        return maxs.X > mins.X && maxs.Y > mins.Y && maxs.Z > mins.Z;
    }

    /// <summary>
    /// Extracts all collision triangles from a <c>.phy</c> file, converted to BSP space
    /// (Source Z-up, inches). Reports the solid count from the file header.
    /// </summary>
    public static bool TryGetPhyTriangles(byte[] phy, List<(Vector3 A, Vector3 B, Vector3 C)> outTris, out int solidCount)
    {
        solidCount = 0;
        if (phy.Length < 16) return false;

        int headerSize = BitConverter.ToInt32(phy, 0);
        solidCount = BitConverter.ToInt32(phy, 8);
        // Solid counts above 1024 are treated as a corrupt header rather than read.
        if (headerSize < 16 || headerSize > phy.Length || solidCount is <= 0 or > 1024)
            return false;

        int pos = headerSize;
        int before = outTris.Count;
        // Each solid is a 4-byte size followed by that many bytes; a bad size stops the walk,
        // keeping solids already parsed.
        for (int s = 0; s < solidCount && pos + 4 <= phy.Length; s++)
        {
            int size = BitConverter.ToInt32(phy, pos);
            pos += 4;
            if (size <= 0 || pos + size > phy.Length)
                break;
            ParseCompactSurface(phy, pos, size, outTris);
            pos += size;
        }
        // Succeeds only if at least one triangle was added, even when solids were present.
        return outTris.Count > before;
    }

    private static void ParseCompactSurface(byte[] phy, int start, int size,
                                            List<(Vector3, Vector3, Vector3)> outTris)
    {
        if (size < 76 || BitConverter.ToUInt32(phy, start) != 0x59485056) // "VPHY"
            return;
        // surfaceheader_t: vphysicsID(4) version(2) modelType(2) surfaceSize(4) dragAxisAreas(12)
        //                  axisMapSize(4) = 28 bytes, then the ledge tree root.
        int body = start + 28;
        // The root offset is relative to the body start; the point data begins 48 bytes into the
        // body.
        int rootOffset = BitConverter.ToInt32(phy, body + 32);
        if (rootOffset <= 0 || body + rootOffset >= start + size)
            return;
        // Walk the whole ledge tree.
        var visited = new HashSet<int>();
        // The visited set and depth limit guard against cycles and deep recursion from corrupt
        // offsets.
        WalkLedgeTree(phy, body + rootOffset, body + 48, start + size, outTris, visited, 0);
    }

    private static void WalkLedgeTree(byte[] phy, int node, int lo, int end,
                                      List<(Vector3, Vector3, Vector3)> outTris,
                                      HashSet<int> visited, int depth)
    {
        if (depth > 64 || node < lo || node + 28 > end || !visited.Add(node))
            return;
        // Ledge tree node: the first int is the right-child offset (0 for a leaf).
        int rightChildOffset = BitConverter.ToInt32(phy, node);
        if (rightChildOffset == 0)
        {
            // Leaf: the next int is the offset to the ledge.
            int ledge = BitConverter.ToInt32(phy, node + 4);
            if (ledge != 0)
                ParseLedge(phy, node + ledge, lo, end, outTris);
            return;
        }
        // Node: left child is the immediately following node; right child is the offset.
        WalkLedgeTree(phy, node + 28, lo, end, outTris, visited, depth + 1);
        WalkLedgeTree(phy, node + rightChildOffset, lo, end, outTris, visited, depth + 1);
    }

    private static void ParseLedge(byte[] phy, int ledge, int lo, int end,
                                   List<(Vector3, Vector3, Vector3)> outTris)
    {
        if (ledge < lo || ledge + 16 > end)
            return;
        int pointsOffset = BitConverter.ToInt32(phy, ledge);
        int triangleCount = BitConverter.ToUInt16(phy, ledge + 12);
        if (triangleCount <= 0 || triangleCount > 8192)
            return;

        int tris = ledge + 16;
        int points = ledge + pointsOffset;
        for (int i = 0; i < triangleCount; i++)
        {
            int tri = tris + i * 16;
            if (tri + 16 > end) return;
            // Triangle: three 4-byte edges follow a 4-byte header field.
            var v = new Vector3[3];
            bool ok = true;
            for (int c = 0; c < 3; c++)
            {
                int o = BitConverter.ToUInt16(phy, tri + 4 + c * 4);
                // Point entries are 16 bytes apart; only the first 12 hold the position.
                int p = points + o * 16;
                // A triangle with any out-of-range point is dropped whole.
                if (p < 0 || p + 12 > phy.Length) { ok = false; break; }
                Vector3 s = ReadVec(phy, p);
                // Physics space is y-up; BSP is z-up: (x, y, z) -> (x, z, -y), meters -> inches.
                v[c] = new Vector3(s.X, s.Z, -s.Y) * MetersToInches;
            }
            if (ok)
                outTris.Add((v[0], v[1], v[2]));
        }
    }

    /// <summary>Twelve triangles for an axis-aligned box (BSP space).</summary>
    public static void AddBoxTriangles(Vector3 mins, Vector3 maxs,
                                       List<(Vector3 A, Vector3 B, Vector3 C)> outTris)
    {
        static Vector3 P(Vector3 mn, Vector3 mx, int corner)
            => new((corner & 1) == 0 ? mn.X : mx.X, (corner & 2) == 0 ? mn.Y : mx.Y,
                   (corner & 4) == 0 ? mn.Z : mx.Z);

        // Quad corner indices: bit0 = x, bit1 = y, bit2 = z.
        int[][] quads =
        [
            [0, 1, 3, 2], // -z
            [4, 6, 7, 5], // +z
            [0, 4, 5, 1], // -y
            [2, 3, 7, 6], // +y
            [0, 2, 6, 4], // -x
            [1, 5, 7, 3], // +x
        ];
        foreach (var q in quads)
        {
            // Each quad splits along its 0-2 diagonal into two triangles.
            outTris.Add((P(mins, maxs, q[0]), P(mins, maxs, q[1]), P(mins, maxs, q[2])));
            outTris.Add((P(mins, maxs, q[0]), P(mins, maxs, q[2]), P(mins, maxs, q[3])));
        }
    }

    private static Vector3 ReadVec(byte[] data, int offset)
        => new(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8));
}
