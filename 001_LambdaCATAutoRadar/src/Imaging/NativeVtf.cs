/*
 * Encodes a raw RGBA8888 buffer into a VTF file through VTFLib's C API. `Write` runs the whole
 * library session in order: initialise, create and bind an image, allocate it, add the clamp
 * flags, convert the pixels into the top mip, build mipmaps and thumbnail, save, then shut down.
 * VTFLib keeps global state: the `vlImage*` calls act on whichever image was last bound, so
 * binding must precede them. Any failing step throws `InvalidOperationException` carrying VTFLib's
 * last error text.
 */
using System.Runtime.InteropServices;

namespace Lambda.CAT.AutoRadar.Imaging;

internal static class NativeVtf
{
	/// <summary>
	/// These `bool` returns use the default P/Invoke marshalling, a 4-byte Win32 BOOL.
	/// </summary>
	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlInitialize();

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void vlShutdown();

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlCreateImage(ref uint image);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void vlDeleteImage(uint image);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlBindImage(uint image);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlImageCreate(
		uint width,
		uint height,
		uint frames,
		uint faces,
		uint slices,
		int format,
		[MarshalAs(UnmanagedType.Bool)] bool thumbnail,
		[MarshalAs(UnmanagedType.Bool)] bool mipmaps,
		[MarshalAs(UnmanagedType.Bool)] bool nullImageData);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern uint vlImageGetFlags();

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern void vlImageSetFlags(uint flags);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint vlImageGetData(uint frame, uint face, uint slice, uint mip);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlImageConvertFromRGBA8888(byte[] source, nint destination, uint width, uint height, int format);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlImageGenerateAllMipmaps(int mipmapFilter, int sharpenFilter);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlImageGenerateThumbnail();

	[DllImport("VTFLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
	private static extern bool vlImageSave(string fileName);

	[DllImport("VTFLib.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint vlGetLastError();

	public static void Write(string path, byte[] rgba, int width, int height, ImageFormat format)
	{
		if (!vlInitialize())
			throw new InvalidOperationException(GetLastError());
		try
		{
			uint image = 0;
			if (!vlCreateImage(ref image) || !vlBindImage(image))
				throw new InvalidOperationException(GetLastError());
			// One frame, face and slice in the requested format, with thumbnail and mipmaps enabled.
			if (!vlImageCreate((uint)width, (uint)height, 1, 1, 1, (int)format, true, true, false))
				throw new InvalidOperationException(GetLastError());
			// ORs in the clamp flags so that flags VTFLib set during creation are kept.
			vlImageSetFlags(vlImageGetFlags() | VtfWriter.RadarTextureFlags);
			// Indexes 0, 0, 0, 0 select the first frame, face, slice and the full-size mip, which
			// is the buffer the conversion below fills.
			nint data = vlImageGetData(0, 0, 0, 0);
			// rgba must hold width * height * 4 bytes; the top mip is encoded from it in the
			// image's format.
			if (!vlImageConvertFromRGBA8888(rgba, data, (uint)width, (uint)height, (int)format))
				throw new InvalidOperationException(GetLastError());
			// Mipmaps and thumbnail are built from the top mip, so they must come after it is
			// written.
			vlImageGenerateAllMipmaps(0, 0);
			vlImageGenerateThumbnail();
			if (!vlImageSave(path))
				throw new InvalidOperationException(GetLastError());
			vlDeleteImage(image);
		}
		finally
		{
			// Runs even when a step threw, so each `Write` call leaves VTFLib shut down before the
			// next initialise.
			vlShutdown();
		}
	}

	/// <summary>
	/// VTFLib returns a pointer to an ANSI string. A null pointer or a failed conversion falls back
	/// to a fixed message, so the thrown exception always has text.
	/// </summary>
	private static string GetLastError()
	{
		nint value = vlGetLastError();
		return value == nint.Zero
			? "unknown VTFLib error"
			: Marshal.PtrToStringAnsi(value) ?? "unknown VTFLib error";
	}
}
