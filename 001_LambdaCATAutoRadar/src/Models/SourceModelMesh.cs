/*
 * Builds an interleaved vertex array for a Source model from its `.dx90.vtx` and `.vvd` companion
 * files. `VtxFile` supplies the ordered vertex indices, and `VvdFile` supplies LOD0 positions
 * already in GL axes. Each index becomes six floats: position, then a normal remapped here to the
 * same axes. Null is returned when a file is missing or either list, or the result, is empty.
 */
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Models;

internal sealed class SourceModelMesh
{
	public float[] Vertices { get; }

	private SourceModelMesh(float[] vertices)
	{
		Vertices = vertices;
	}

	public static SourceModelMesh? Load(string modelPath, Lambda.CAT.AutoRadar.Source.SourceFileSystem files)
	{
		// For example, "models\props\crate.mdl" becomes "models/props/crate", and the companion
		// suffixes are appended to that.
		string basePath = Path.ChangeExtension(modelPath.Replace('\\', '/'), null);
		if (string.IsNullOrWhiteSpace(basePath))
			return null;

		using Stream? vtxStream = files.OpenRead(basePath + ".dx90.vtx");
		using Stream? vvdStream = files.OpenRead(basePath + ".vvd");
		if (vtxStream is null || vvdStream is null)
			return null;

		List<ushort> vertexIndices = VtxFile.ReadVertexSequence(vtxStream);
		List<SourceModelVertex> vertices = VvdFile.ReadLod0(vvdStream);
		if (vertexIndices.Count == 0 || vertices.Count == 0)
			return null;

		// Six floats per index: position XYZ, then normal XYZ.
		List<float> values = new(vertexIndices.Count * 6);
		foreach (ushort index in vertexIndices)
		{
			// Indices past the vertex list are dropped rather than thrown on, so a mismatched
			// vtx/vvd pair yields fewer vertices.
			if (index >= vertices.Count)
				continue;

			SourceModelVertex vertex = vertices[index];
			values.Add(vertex.Position.X);
			values.Add(vertex.Position.Y);
			values.Add(vertex.Position.Z);
			// `VvdFile` converts positions to (-X, Z, Y) but leaves normals raw; this applies the
			// same remap to the normal.
			values.Add(-vertex.Normal.X);
			values.Add(vertex.Normal.Z);
			values.Add(vertex.Normal.Y);
		}

		return values.Count == 0 ? null : new(values.ToArray());
	}
}
