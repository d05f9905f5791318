/*
 * Reads the vertices of the highest-detail LOD from a `.vvd` file. It parses the fixed header for
 * the LOD vertex counts and the vertex data offset, then seeks there and reads fixed 48-byte
 * records. Positions are converted from Source's Z-up axes to (-X, Z, Y); normals are returned as
 * stored, for the caller to remap.
 */
using System.Text;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Models;

internal static class VvdFile
{
	public static List<SourceModelVertex> ReadLod0(Stream stream)
	{
		using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
		long start = stream.Position;
		_ = reader.ReadInt32(); // MDLV
		_ = reader.ReadInt32(); // version
		_ = reader.ReadInt32(); // checksum
		int lodCount = reader.ReadInt32();
		// The header always holds eight LOD vertex counts, whatever `lodCount` says, so all eight
		// are read to reach the offsets after them.
		int[] lodVertexCounts = new int[8];
		for (int i = 0; i < lodVertexCounts.Length; i++)
			lodVertexCounts[i] = reader.ReadInt32();
		_ = reader.ReadInt32(); // fixup count
		_ = reader.ReadInt32(); // fixup table offset
		int vertexDataOffset = reader.ReadInt32();
		_ = reader.ReadInt32(); // tangent data offset

		// Only LOD0 is used; a `lodCount` of zero or less yields an empty list.
		int vertexCount = lodCount > 0 ? lodVertexCounts[0] : 0;
		List<SourceModelVertex> vertices = new(Math.Max(0, vertexCount));
		// The vertex data offset is relative to the file start captured above.
		stream.Position = start + vertexDataOffset;
		for (int i = 0; i < vertexCount; i++)
		{
			// Bone weights stored before position. Position is Source Z-up.
			stream.Position += 16;
			Vector3 position = ReadVec3(reader);
			Vector3 normal = ReadVec3(reader);
			stream.Position += 8; // UV
			vertices.Add(new SourceModelVertex(
				new Vector3(-position.X, position.Z, position.Y),
				normal));
		}

		return vertices;
	}

	private static Vector3 ReadVec3(BinaryReader reader)
		=> new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
