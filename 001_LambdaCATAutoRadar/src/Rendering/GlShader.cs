/*
 * The constructor compiles both stages, links them and throws with GL's log if either step fails.
 * Each setter looks up the uniform's location by name on every call and sets it on whatever
 * program is current, so Use must come first. A name GL does not know gives location -1, and GL
 * quietly ignores a uniform set there.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Rendering;

/// <summary>
/// A vertex and fragment shader pair, read from the folder beside the program and linked into one
/// program; uniforms are set by name on the program, which must be in use.
/// </summary>
internal sealed class GlShader
{
	private readonly int _program;

	public GlShader(string vertexPath, string fragmentPath)
	{
		int vertex = Compile(ShaderType.VertexShader, vertexPath);
		int fragment = Compile(ShaderType.FragmentShader, fragmentPath);
		_program = GL.CreateProgram();
		GL.AttachShader(_program, vertex);
		GL.AttachShader(_program, fragment);
		GL.LinkProgram(_program);
		// A link status of 0 means failure; the info log carries GL's reason.
		GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out int linked);
		if (linked == 0)
			throw new InvalidOperationException($"Linking '{vertexPath}' with '{fragmentPath}' failed: {GL.GetProgramInfoLog(_program)}");
		// The stages are already attached, so deleting them only flags them; GL keeps them while
		// the program holds them.
		GL.DeleteShader(vertex);
		GL.DeleteShader(fragment);
	}

	public void Use() => GL.UseProgram(_program);

	public void SetInt(string name, int value) => GL.Uniform1(Location(name), value);

	public void SetUInt(string name, uint value) => GL.Uniform1(Location(name), value);

	public void SetFloat(string name, float value) => GL.Uniform1(Location(name), value);

	public void SetVec2(string name, Vector2 value) => GL.Uniform2(Location(name), value.X, value.Y);

	public void SetVec3(string name, Vector3 value) => GL.Uniform3(Location(name), value.X, value.Y, value.Z);

	public void SetVec4(string name, Vector4 value) => GL.Uniform4(Location(name), value.X, value.Y, value.Z, value.W);

	public void SetMatrix(string name, Matrix4 value) => GL.UniformMatrix4(Location(name), false, ref value);

	/// <summary>
	/// Nothing is cached, so each setter call costs one lookup.
	/// </summary>
	private int Location(string name) => GL.GetUniformLocation(_program, name);

	private static int Compile(ShaderType type, string path)
	{
		int shader = GL.CreateShader(type);
		// The path is taken from the program's folder, so the working directory does not matter.
		GL.ShaderSource(shader, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, path)));
		GL.CompileShader(shader);
		GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
		if (compiled == 0)
			throw new InvalidOperationException($"Compiling '{path}' failed: {GL.GetShaderInfoLog(shader)}");
		return shader;
	}
}
