// Stand-in for OpenTK.Graphics.OpenGL4 (OpenTK 4): the GL entry points and enums that
// Lambda.CAT.AutoRadar calls, each handed on to Silk.NET.OpenGL on the context that
// GameWindow.MakeCurrent made current. Enum values are the GL constants.
using Silk.NET.OpenGL;
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL4;

public static unsafe class GL
{
    /// <summary>Set by GameWindow.MakeCurrent.</summary>
    internal static Silk.NET.OpenGL.GL Api { get; set; } = null!;

    private static GLEnum E<T>(T value) where T : Enum => (GLEnum)Convert.ToInt32(value);

    public static string GetString(StringName name) => Api.GetStringS(E(name));
    public static void Enable(EnableCap cap) => Api.Enable(E(cap));
    public static void Disable(EnableCap cap) => Api.Disable(E(cap));
    public static void FrontFace(FrontFaceDirection direction) => Api.FrontFace(E(direction));
    public static void ClearColor(float r, float g, float b, float a) => Api.ClearColor(r, g, b, a);
    public static void Clear(ClearBufferMask mask) => Api.Clear((uint)mask);
    public static void Viewport(int x, int y, int width, int height) => Api.Viewport(x, y, (uint)width, (uint)height);
    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) => Api.BindFramebuffer(E(target), (uint)framebuffer);
    public static void ReadBuffer(ReadBufferMode mode) => Api.ReadBuffer(E(mode));

    public static void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, byte[] pixels)
    {
        // Sets the pack alignment to 1 before reading and leaves it set, so later reads see it
        // too; OpenTK's GL.ReadPixels only calls glReadPixels and changes no pixel-store state.
        Api.PixelStore(GLEnum.PackAlignment, 1);
        fixed (byte* data = pixels)
            Api.ReadPixels(x, y, (uint)width, (uint)height, E(format), E(type), data);
    }

    public static int CreateShader(ShaderType type) => (int)Api.CreateShader(E(type));
    public static void ShaderSource(int shader, string source) => Api.ShaderSource((uint)shader, source);
    public static void CompileShader(int shader) => Api.CompileShader((uint)shader);
    public static void GetShader(int shader, ShaderParameter name, out int value) => Api.GetShader((uint)shader, E(name), out value);
    public static string GetShaderInfoLog(int shader) => Api.GetShaderInfoLog((uint)shader);
    public static void DeleteShader(int shader) => Api.DeleteShader((uint)shader);
    public static int CreateProgram() => (int)Api.CreateProgram();
    public static void AttachShader(int program, int shader) => Api.AttachShader((uint)program, (uint)shader);
    public static void LinkProgram(int program) => Api.LinkProgram((uint)program);
    public static void GetProgram(int program, GetProgramParameterName name, out int value) => Api.GetProgram((uint)program, E(name), out value);
    public static string GetProgramInfoLog(int program) => Api.GetProgramInfoLog((uint)program);
    public static void UseProgram(int program) => Api.UseProgram((uint)program);
    public static int GetUniformLocation(int program, string name) => Api.GetUniformLocation((uint)program, name);
    public static void Uniform1(int location, int value) => Api.Uniform1(location, value);
    public static void Uniform1(int location, uint value) => Api.Uniform1(location, value);
    public static void Uniform1(int location, float value) => Api.Uniform1(location, value);
    public static void Uniform2(int location, float x, float y) => Api.Uniform2(location, x, y);
    public static void Uniform3(int location, float x, float y, float z) => Api.Uniform3(location, x, y, z);
    public static void Uniform4(int location, float x, float y, float z, float w) => Api.Uniform4(location, x, y, z, w);
    public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) => Api.UniformMatrix4(location, 1, transpose, matrix.Values);

    public static int GenVertexArray() => (int)Api.GenVertexArray();
    public static void BindVertexArray(int array) => Api.BindVertexArray((uint)array);
    public static void DeleteVertexArray(int array) => Api.DeleteVertexArray((uint)array);
    public static int GenBuffer() => (int)Api.GenBuffer();
    public static void BindBuffer(BufferTarget target, int buffer) => Api.BindBuffer(E(target), (uint)buffer);
    public static void DeleteBuffer(int buffer) => Api.DeleteBuffer((uint)buffer);

    public static void BufferData(BufferTarget target, int size, float[] data, BufferUsageHint usage)
    {
        fixed (float* pointer = data)
            Api.BufferData(E(target), (nuint)size, pointer, E(usage));
    }

    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset)
        => Api.VertexAttribPointer((uint)index, size, E(type), normalized, (uint)stride, (void*)offset);
    public static void EnableVertexAttribArray(int index) => Api.EnableVertexAttribArray((uint)index);
    public static void DrawArrays(PrimitiveType mode, int first, int count) => Api.DrawArrays(E(mode), first, (uint)count);

    public static int GenTexture() => (int)Api.GenTexture();
    public static void BindTexture(TextureTarget target, int texture) => Api.BindTexture(E(target), (uint)texture);
    public static void ActiveTexture(TextureUnit unit) => Api.ActiveTexture(E(unit));
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) => Api.TexParameter(E(target), E(name), value);

    /// <summary>Null pixels leave the texture's contents undefined.</summary>
    public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height, int border,
        PixelFormat format, PixelType type, T[]? pixels) where T : unmanaged
    {
        // Likewise sets and leaves the unpack alignment at 1, which OpenTK's GL.TexImage2D does
        // not; under the GL default of 4, the rows of an odd-width RGB byte texture would be read
        // as padded.
        Api.PixelStore(GLEnum.UnpackAlignment, 1);
        fixed (T* data = pixels)
            Api.TexImage2D(E(target), level, (int)internalFormat, (uint)width, (uint)height, border, E(format), E(type), data);
    }

    public static int GenFramebuffer() => (int)Api.GenFramebuffer();
    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textureTarget, int texture, int level)
        => Api.FramebufferTexture2D(E(target), E(attachment), E(textureTarget), (uint)texture, level);
    public static void DrawBuffers(int count, DrawBuffersEnum[] buffers)
        => Api.DrawBuffers((uint)count, buffers.Select(b => E(b)).ToArray());
    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => (FramebufferErrorCode)(int)Api.CheckFramebufferStatus(E(target));
    public static int GenRenderbuffer() => (int)Api.GenRenderbuffer();
    public static void BindRenderbuffer(RenderbufferTarget target, int renderbuffer) => Api.BindRenderbuffer(E(target), (uint)renderbuffer);
    public static void RenderbufferStorage(RenderbufferTarget target, RenderbufferStorage format, int width, int height)
        => Api.RenderbufferStorage(E(target), E(format), (uint)width, (uint)height);
    public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbufferTarget, int renderbuffer)
        => Api.FramebufferRenderbuffer(E(target), E(attachment), E(renderbufferTarget), (uint)renderbuffer);
}

/// <summary>
/// Each enum holds only the members this program passes, with their GL values, whereas OpenTK's
/// enums hold many more; another member name does not compile here, though an integer cast to the
/// enum still goes through E to Silk.NET unchanged.
/// </summary>
public enum StringName { Version = 0x1F02 }
public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71 }
public enum FrontFaceDirection { Cw = 0x0900, Ccw = 0x0901 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
public enum FramebufferTarget { Framebuffer = 0x8D40 }
public enum ReadBufferMode { ColorAttachment0 = 0x8CE0 }
public enum PixelFormat { Red = 0x1903, Rgb = 0x1907, Rgba = 0x1908, Rg = 0x8227, RedInteger = 0x8D94 }
public enum PixelType { UnsignedByte = 0x1401, Float = 0x1406 }
public enum PixelInternalFormat { Rgba8 = 0x8058, Rgba32f = 0x8814, Rgb32f = 0x8815, Rgba16f = 0x881A, R32f = 0x822E, Rg32f = 0x8230, R8ui = 0x8232 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum BufferTarget { ArrayBuffer = 0x8892 }
public enum BufferUsageHint { StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureWrapMode { Repeat = 0x2901, ClampToEdge = 0x812F }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, DepthAttachment = 0x8D00 }
public enum DrawBuffersEnum { ColorAttachment0 = 0x8CE0 }
public enum RenderbufferTarget { Renderbuffer = 0x8D41 }
public enum RenderbufferStorage { DepthComponent24 = 0x81A6 }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5 }
