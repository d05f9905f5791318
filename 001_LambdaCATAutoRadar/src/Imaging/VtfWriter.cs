/*
 * Saves a radar image as a VTF texture, first through `NativeVtf`. If that throws for any reason,
 * it logs a warning, writes the same pixels as a PNG beside the target, and then hand-writes an
 * uncompressed single-mip VTF at the original path.
 */
using System.Text;
using Lambda.CAT.AutoRadar.Application;
using Lambda.CAT.AutoRadar.Rendering;

namespace Lambda.CAT.AutoRadar.Imaging;

internal static class VtfWriter
{
	private const uint TextureFlagsClampS = 0x00000004;
	private const uint TextureFlagsClampT = 0x00000008;
	/// <summary>
	/// 0x4 | 0x8 = 0xC. The same value is also applied by `NativeVtf`, so both write paths mark the
	/// texture clamped in S and T.
	/// </summary>
	internal const uint RadarTextureFlags = TextureFlagsClampS | TextureFlagsClampT;

	public static void Write(string path, RadarImage image, ImageFormat format)
	{
		try
		{
			NativeVtf.Write(path, image.Rgba, image.Width, image.Height, format);
		}
		catch (Exception ex)
		{
			ConsoleLog.Warning($"VTFLib write failed ({ex.Message}); writing PNG-formatted fallback beside VTF.");
			image.WritePng(Path.ChangeExtension(path, ".png"));
			WriteMinimalVtf(path, image);
		}
	}

	/// <summary>
	/// The requested format is not used here: the header always declares Rgba8888 with one mip, and
	/// `image.Rgba` is copied as-is.
	/// </summary>
	private static void WriteMinimalVtf(string path, RadarImage image)
	{
		using FileStream stream = File.Create(path);
		using BinaryWriter writer = new(stream);
		// The header totals 80 bytes, matching the 80u header size written below: 4+4+4+4, then
		// 2+2+4+2+2+4, then 12 for the three floats, 4+4+4, then 1+4+1+1+2+15.
		writer.Write(Encoding.ASCII.GetBytes("VTF\0"));
		writer.Write(7);
		writer.Write(2);
		writer.Write(80u);
		writer.Write((ushort)image.Width);
		writer.Write((ushort)image.Height);
		writer.Write(RadarTextureFlags);
		writer.Write((ushort)1);
		writer.Write((ushort)0);
		writer.Write(new byte[4]);
		writer.Write(0f);
		writer.Write(0f);
		writer.Write(0f);
		writer.Write(new byte[4]);
		writer.Write(0.5f);
		writer.Write((int)ImageFormat.Rgba8888);
		writer.Write((byte)1);
		// No low-resolution thumbnail (format -1, 0 x 0), so the pixels follow the header.
		writer.Write(-1);
		writer.Write((byte)0);
		writer.Write((byte)0);
		writer.Write((ushort)1);
		writer.Write(new byte[15]);
		// Pixel bytes follow the header directly. Their count should be Width * Height * 4, since
		// the header declares no thumbnail and no further mips.
		writer.Write(image.Rgba);
	}
}
