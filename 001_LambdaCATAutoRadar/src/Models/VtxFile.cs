/*
 * Walks a `.dx90.vtx` file's nested tables and flattens them into a list of model-wide vertex
 * indices, in strip order. The path runs header, body parts, models, then only the first LOD of
 * each model, its meshes, strip groups and strips. Every table offset is relative to the start of
 * the record that holds it, so each loop seeks back from its current position to that record's
 * start. The two helpers read a strip group's vertex table and index table before its strips are
 * walked.
 */
using System.Text;

namespace Lambda.CAT.AutoRadar.Models;

internal static class VtxFile
{
	public static List<ushort> ReadVertexSequence(Stream stream)
	{
		using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
		long start = stream.Position;
		_ = reader.ReadInt32(); // version
		_ = reader.ReadInt32(); // VertCacheSize
		// Skips the rest of the fixed header, which holds no counts or offsets this reader uses.
		_ = reader.ReadUInt16();
		_ = reader.ReadUInt16();
		_ = reader.ReadInt32();
		_ = reader.ReadInt32();
		_ = reader.ReadInt32();
		_ = reader.ReadInt32();
		int bodyPartCount = reader.ReadInt32();
		int bodyPartOffset = reader.ReadInt32();
		List<ushort> sequence = [];
		stream.Position = start + bodyPartOffset;
		long bodyPartBase = stream.Position;
		// Strip group vertex numbers are local; vertexBase shifts them by all earlier strip groups'
		// vertex counts, across body parts, so they index the whole model's vertex list.
		int vertexBase = 0;
		for (int bodyPart = 0; bodyPart < bodyPartCount; bodyPart++)
		{
			stream.Position = bodyPartBase + bodyPart * 8;
			int modelCount = reader.ReadInt32();
			int modelOffset = reader.ReadInt32();
			// Read position minus 8 is the start of this body part record, which its offset is
			// measured from. The same pattern follows below, with 8, 12, 9 and 25 as the record
			// sizes.
			long modelBase = stream.Position - 8 + modelOffset;
			for (int model = 0; model < modelCount; model++)
			{
				stream.Position = modelBase + model * 8;
				int lodCount = reader.ReadInt32();
				int lodOffset = reader.ReadInt32();
				long modelLodBase = stream.Position - 8 + lodOffset;
				if (lodCount <= 0)
					continue;

				// Studiomdl stores model LODs before mesh LODs. DX90.vtx uses
				// 9-byte MeshHeader records with int32 stripGroup count and
				// int32 stripGroup header offset; there is no flags int.
				stream.Position = modelLodBase;
				int meshCount = reader.ReadInt32();
				int meshOffset = reader.ReadInt32();
				// Skips the LOD switch point float, which makes this record 12 bytes.
				_ = reader.ReadSingle();
				long meshBase = stream.Position - 12 + meshOffset;
				for (int mesh = 0; mesh < meshCount; mesh++)
				{
					stream.Position = meshBase + mesh * 9;
					int stripGroupCount = reader.ReadInt32();
					int stripGroupOffset = reader.ReadInt32();
					_ = reader.ReadByte();
					long stripGroupBase = stream.Position - 9 + stripGroupOffset;
					for (int stripGroup = 0; stripGroup < stripGroupCount; stripGroup++)
					{
						// Strip group records are 25 bytes: six int32 fields plus one flags byte.
						stream.Position = stripGroupBase + stripGroup * 25;
						long stripGroupStart = stream.Position;
						int stripGroupVertexCount = reader.ReadInt32();
						int vertexOffset = reader.ReadInt32();
						int stripGroupIndexCount = reader.ReadInt32();
						int indexOffset = reader.ReadInt32();
						int stripHeaderCount = reader.ReadInt32();
						int stripHeaderOffset = reader.ReadInt32();
						_ = reader.ReadByte();
						ushort[] stripGroupVertexIndices = ReadVertexTable(reader, stripGroupStart + vertexOffset, stripGroupVertexCount);
						ushort[] indexTable = ReadIndices(reader, stripGroupStart + indexOffset, stripGroupIndexCount);
						stream.Position = stripGroupStart + stripHeaderOffset;
						long stripHeaderBase = stream.Position;
						for (int strip = 0; strip < stripHeaderCount; strip++)
						{
							// Strip headers are 27 bytes: the four int32 fields read here, then 11
							// bytes skipped.
							stream.Position = stripHeaderBase + strip * 27;
							int indexCount = reader.ReadInt32();
							int indexStart = reader.ReadInt32();
							int vertexCount = reader.ReadInt32();
							int vertexStart = reader.ReadInt32();
							stream.Position += 11;
							// Indices are relative to this strip's `vertexStart`. For example,
							// `vertexStart` 10, relative 3 and `vertexBase` 120 give
							// `stripGroupVertexIndices[13]` + 120. A relative index at or past
							// `vertexCount` is skipped.
							for (int i = 0; i < indexCount; i++)
							{
								ushort relative = indexTable[indexStart + i];
								if (relative >= vertexCount)
									continue;
								ushort stripGroupVertex = stripGroupVertexIndices[vertexStart + relative];
								sequence.Add((ushort)(stripGroupVertex + vertexBase));
							}
						}
						vertexBase += stripGroupVertexCount;
					}
				}
			}
		}
		return sequence;
	}

	/// <summary>
	/// Each vertex table entry is 9 bytes: 4 skipped, the 2-byte index kept, then 3 skipped.
	/// </summary>
	private static ushort[] ReadVertexTable(BinaryReader reader, long offset, int count)
	{
		ushort[] values = new ushort[count];
		reader.BaseStream.Position = offset;
		for (int i = 0; i < count; i++)
		{
			reader.BaseStream.Position += 4;
			values[i] = reader.ReadUInt16();
			reader.BaseStream.Position += 3;
		}
		return values;
	}

	/// <summary>
	/// Index tables are packed uint16 values with no padding.
	/// </summary>
	private static ushort[] ReadIndices(BinaryReader reader, long offset, int count)
	{
		ushort[] values = new ushort[count];
		reader.BaseStream.Position = offset;
		for (int i = 0; i < count; i++)
			values[i] = reader.ReadUInt16();
		return values;
	}
}
