using Lambda.CAT.AutoRadar.Source;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using StbImageSharp;

namespace Lambda.CAT.AutoRadar.Rendering;

internal sealed class GlTexture
{
	private GlTexture(int texture)
	{
		Id = texture;
	}

	public int Id { get; }

	/// <summary>
	/// Reads a PNG from the folder beside the program, else through the mounted game files. A
	/// clamped texture stretches over its target once (gradients, backgrounds); otherwise it
	/// repeats.
	/// </summary>
	public static GlTexture Load(string path, SourceFileSystem files, bool clamp)
	{
		string local = Path.Combine(AppContext.BaseDirectory, path);
		using Stream stream = File.Exists(local)
			? File.OpenRead(local)
			: files.OpenRead(path) ?? throw new FileNotFoundException($"Texture '{path}' was found neither beside the program nor in the game's files.");
		ImageResult image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
		return Create(image.Width, image.Height, PixelInternalFormat.Rgba8, PixelFormat.Rgba, PixelType.UnsignedByte, image.Data,
			TextureMinFilter.Linear, clamp ? TextureWrapMode.ClampToEdge : TextureWrapMode.Repeat);
	}

	/// <summary>A repeating 4x4 tile of random unit rotations about the up axis, for the SSAO kernel.</summary>
	public static GlTexture CreateSsaoRotations()
	{
		Random random = new(1);
		float[] data = new float[4 * 4 * 3];
		for (int i = 0; i < 16; i++)
		{
			float angle = random.NextSingle() * MathF.Tau;
			data[i * 3] = MathF.Cos(angle);
			data[i * 3 + 1] = MathF.Sin(angle);
		}
		return Create(4, 4, PixelInternalFormat.Rgb32f, PixelFormat.Rgb, PixelType.Float, data, TextureMinFilter.Nearest, TextureWrapMode.Repeat);
	}

	public void Bind(int unit)
	{
		GL.ActiveTexture(TextureUnit.Texture0 + unit);
		GL.BindTexture(TextureTarget.Texture2D, Id);
	}

	/// <summary>A texture of the given format; with no data its contents are left undefined, for a render target.</summary>
	public static GlTexture Create<T>(int width, int height, PixelInternalFormat internalFormat, PixelFormat format, PixelType type, T[]? data,
		TextureMinFilter filter, TextureWrapMode wrap) where T : unmanaged
	{
		int texture = GL.GenTexture();
		GL.BindTexture(TextureTarget.Texture2D, texture);
		GL.TexImage2D(TextureTarget.Texture2D, 0, internalFormat, width, height, 0, format, type, data);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)filter);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)filter);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)wrap);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)wrap);
		return new GlTexture(texture);
	}
}

internal static class Ssao
{
	/// <summary>
	/// Kernel points in the unit hemisphere above the surface (Z up), denser near its centre; the
	/// same on every run.
	/// </summary>
	public static Vector3[] CreateSamples(int count)
	{
		Random random = new(1);
		Vector3[] samples = new Vector3[count];
		for (int i = 0; i < count; i++)
		{
			Vector3 sample = Vector3.Normalize(new Vector3(random.NextSingle() * 2f - 1f, random.NextSingle() * 2f - 1f, random.NextSingle()));
			float scale = (float)i / count;
			samples[i] = sample * (random.NextSingle() * (0.1f + 0.9f * scale * scale));
		}
		return samples;
	}
}
