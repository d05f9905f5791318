using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Rendering;

/// <summary>
/// One brush or prop as triangles, interleaved as position xyz then normal xyz (attributes 0 and
/// 1), with the visgroups and entity class it came from and its vertical span in GL Y.
/// </summary>
internal sealed class GlMesh : IDisposable
{
	private readonly int _vertexArray;
	private readonly int _buffer;
	private readonly int _vertexCount;
	private readonly HashSet<string> _visgroups;
	private readonly string? _classname;

	public Vector2 Origin { get; }
	public float MinY { get; }
	public float MaxY { get; }

	public GlMesh(float[] data, HashSet<string> visgroups, string? classname, Vector2 origin, float minY, float maxY)
	{
		_visgroups = visgroups;
		_classname = classname;
		Origin = origin;
		MinY = minY;
		MaxY = maxY;
		_vertexCount = data.Length / 6;
		_vertexArray = GL.GenVertexArray();
		_buffer = GL.GenBuffer();
		GL.BindVertexArray(_vertexArray);
		GL.BindBuffer(BufferTarget.ArrayBuffer, _buffer);
		GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);
		GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), 0);
		GL.EnableVertexAttribArray(0);
		GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), 3 * sizeof(float));
		GL.EnableVertexAttribArray(1);
	}

	/// <summary>Two triangles covering the whole viewport in clip space.</summary>
	public static GlMesh ScreenQuad() => new(
		[-1, -1, 0, 0, 0, 1, 1, -1, 0, 0, 0, 1, 1, 1, 0, 0, 0, 1, -1, -1, 0, 0, 0, 1, 1, 1, 0, 0, 0, 1, -1, 1, 0, 0, 0, 1],
		[], null, Vector2.Zero, 0f, 0f);

	/// <summary>
	/// With no visgroups every mesh is in; otherwise it must be in one of them. With classnames,
	/// an entity's mesh must be of one of those classes, and a world brush counts only where
	/// visgroups pick it.
	/// </summary>
	public bool Matches(IReadOnlyCollection<string> visgroups, IReadOnlyCollection<string> classnames)
	{
		if (visgroups.Count > 0 && !visgroups.Any(_visgroups.Contains))
			return false;
		if (classnames.Count == 0)
			return true;
		return _classname is null
			? visgroups.Count > 0
			: classnames.Contains(_classname, StringComparer.OrdinalIgnoreCase);
	}

	public void Draw()
	{
		GL.BindVertexArray(_vertexArray);
		GL.DrawArrays(PrimitiveType.Triangles, 0, _vertexCount);
	}

	public void Dispose()
	{
		GL.DeleteBuffer(_buffer);
		GL.DeleteVertexArray(_vertexArray);
	}
}
