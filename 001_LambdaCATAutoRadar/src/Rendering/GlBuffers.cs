using OpenTK.Graphics.OpenGL4;

namespace Lambda.CAT.AutoRadar.Rendering;

/// <summary>A framebuffer of colour textures, with or without a depth buffer, all of one size.</summary>
internal abstract class GlTargets
{
	private readonly GlTexture[] _textures;

	public int Framebuffer { get; }
	public int Width { get; }
	public int Height { get; }

	protected GlTargets(int width, int height, bool depthBuffer, params (PixelInternalFormat Internal, PixelFormat Format, PixelType Type)[] layers)
	{
		Width = width;
		Height = height;
		Framebuffer = GL.GenFramebuffer();
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, Framebuffer);
		_textures = new GlTexture[layers.Length];
		var attachments = new DrawBuffersEnum[layers.Length];
		for (var i = 0; i < layers.Length; i++)
		{
			_textures[i] = GlTexture.Create<byte>(width, height, layers[i].Internal, layers[i].Format, layers[i].Type, null,
				TextureMinFilter.Nearest, TextureWrapMode.ClampToEdge);
			GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0 + i, TextureTarget.Texture2D, _textures[i].Id, 0);
			attachments[i] = DrawBuffersEnum.ColorAttachment0 + i;
		}
		GL.DrawBuffers(attachments.Length, attachments);
		if (depthBuffer)
			AttachDepth();
		if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
			throw new InvalidOperationException($"Framebuffer of {width}x{height} is incomplete.");
	}

	private void AttachDepth()
	{
		int depth = GL.GenRenderbuffer();
		GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
		GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, Width, Height);
		GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depth);
	}

	/// <summary>Draws into this framebuffer, over its whole size.</summary>
	public void Bind()
	{
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, Framebuffer);
		GL.Viewport(0, 0, Width, Height);
	}

	protected void BindTexture(int layer, int unit) => _textures[layer].Bind(unit);
}

/// <summary>World position, normal, the Info bits (as a float) and each mesh's origin.</summary>
internal sealed class GlGBuffer(int width, int height) : GlTargets(width, height, true,
	(PixelInternalFormat.Rgba32f, PixelFormat.Rgba, PixelType.Float),
	(PixelInternalFormat.Rgba16f, PixelFormat.Rgba, PixelType.Float),
	(PixelInternalFormat.R32f, PixelFormat.Red, PixelType.Float),
	(PixelInternalFormat.Rg32f, PixelFormat.Rg, PixelType.Float))
{
	public void BindPosition(int unit) => BindTexture(0, unit);
	public void BindNormal(int unit) => BindTexture(1, unit);
	public void BindInfo(int unit) => BindTexture(2, unit);
	public void BindOrigin(int unit) => BindTexture(3, unit);
}

/// <summary>An unsigned 8-bit integer mask.</summary>
internal sealed class GlMaskBuffer(int width, int height) : GlTargets(width, height, true,
	(PixelInternalFormat.R8ui, PixelFormat.RedInteger, PixelType.UnsignedByte))
{
	public void BindMask(int unit) => BindTexture(0, unit);
}

/// <summary>
/// An RGBA8 colour and the GL height (world Z) of what each pixel shows. Only full-screen passes
/// draw here, one over another, so it has no depth buffer to hold them back.
/// </summary>
internal sealed class GlFrameBuffer(int width, int height) : GlTargets(width, height, false,
	(PixelInternalFormat.Rgba8, PixelFormat.Rgba, PixelType.UnsignedByte),
	(PixelInternalFormat.R32f, PixelFormat.Red, PixelType.Float))
{
	public void BindColor(int unit) => BindTexture(0, unit);
	public void BindHeight(int unit) => BindTexture(1, unit);

	/// <summary>Draws into the context's default framebuffer, over the given size.</summary>
	public static void Unbind(int width, int height)
	{
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
		GL.Viewport(0, 0, width, height);
	}
}
