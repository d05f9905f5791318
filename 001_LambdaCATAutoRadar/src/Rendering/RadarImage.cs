/*
 * Pixels are held with the top row first and four bytes a pixel, Width * Height * 4 in all.
 * FromGlRgba builds this from GL's bottom-first readback. WritePng writes the signature, an IHDR,
 * one zlib IDAT and an IEND. WriteChunk frames each chunk and WriteBigEndian orders its numbers.
 * WriteDds writes a 128-byte header, then the pixels swapped to BGRA.
 */
using System.IO.Compression;
using System.Text;
using Lambda.CAT.AutoRadar.Utility;

namespace Lambda.CAT.AutoRadar.Rendering;

/// <summary>RGBA pixels, eight bits a channel, rows from the top.</summary>
internal sealed class RadarImage
{
	public int Width { get; }
	public int Height { get; }
	public byte[] Rgba { get; }

	public RadarImage(int width, int height, byte[] rgba)
	{
		Width = width;
		Height = height;
		Rgba = rgba;
	}

	/// <summary>GL reads rows from the bottom; they are flipped so row 0 is the top.</summary>
	public static RadarImage FromGlRgba(int width, int height, byte[] pixels)
	{
		var rgba = new byte[pixels.Length];
		var stride = width * 4;
		// With height 3, GL row 2 becomes row 0 and GL row 0 becomes row 2.
		for (var y = 0; y < height; y++)
			Array.Copy(pixels, (height - 1 - y) * stride, rgba, y * stride, stride);
		return new RadarImage(width, height, rgba);
	}

	public void WritePng(string path)
	{
		using var stream = File.Create(path);
		// This is the fixed PNG signature.
		stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
		var header = new byte[13];
		WriteBigEndian(header, 0, (uint)Width);
		WriteBigEndian(header, 4, (uint)Height);
		header[8] = 8;  // bits per channel
		header[9] = 6;  // RGBA
		// Header bytes 10 to 12 stay zero: deflate compression, the standard filter method and no
		// interlacing.
		WriteChunk(stream, "IHDR", header);

		// Each row starts with filter type 0 (none).
		using var compressed = new MemoryStream();
		// leaveOpen keeps compressed readable. Disposing zlib flushes the last block, so ToArray
		// must come after this block.
		using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
		{
			for (var y = 0; y < Height; y++)
			{
				zlib.WriteByte(0);
				// Each row is Width * 4 + 1 bytes before compression, e.g. 4097 at width 1024.
				zlib.Write(Rgba, y * Width * 4, Width * 4);
			}
		}
		WriteChunk(stream, "IDAT", compressed.ToArray());
		WriteChunk(stream, "IEND", []);
	}

	/// <summary>An uncompressed 32-bit DDS, pixels stored as BGRA.</summary>
	public void WriteDds(string path)
	{
		using var writer = new BinaryWriter(File.Create(path));
		writer.Write(Encoding.ASCII.GetBytes("DDS "));
		// This is the header size after the "DDS " magic, so pixels start at byte 128.
		writer.Write(124);
		writer.Write(0x100F);           // caps, height, width, pitch, pixel format
		writer.Write(Height);
		writer.Write(Width);
		// The pitch is bytes per row, e.g. 4096 at width 1024.
		writer.Write(Width * 4);
		writer.Write(0);                // depth
		writer.Write(0);                // mipmaps
		writer.Write(new byte[44]);
		// This is the size of the pixel-format block.
		writer.Write(32);
		writer.Write(0x41);             // RGB with alpha
		writer.Write(0);
		writer.Write(32);
		// In a little-endian 32-bit pixel these masks put red in bits 16–23, which matches the B,
		// G, R, A byte order the loop writes.
		writer.Write(0x00FF0000);
		writer.Write(0x0000FF00);
		writer.Write(0x000000FF);
		writer.Write(unchecked((int)0xFF000000));
		writer.Write(0x1000);           // texture
		writer.Write(new byte[16]);
		for (var i = 0; i < Rgba.Length; i += 4)
		{
			writer.Write(Rgba[i + 2]);
			writer.Write(Rgba[i + 1]);
			writer.Write(Rgba[i]);
			writer.Write(Rgba[i + 3]);
		}
	}

	private static void WriteChunk(Stream stream, string type, byte[] data)
	{
		var typeBytes = Encoding.ASCII.GetBytes(type);
		var buffer = new byte[4];
		// The length counts only the data, not the type or the CRC.
		WriteBigEndian(buffer, 0, (uint)data.Length);
		stream.Write(buffer);
		stream.Write(typeBytes);
		stream.Write(data);
		// The CRC covers the type and the data but not the length.
		WriteBigEndian(buffer, 0, Crc32.Compute(typeBytes, data));
		stream.Write(buffer);
	}

	private static void WriteBigEndian(byte[] buffer, int offset, uint value)
	{
		// The most significant byte comes first, so 1024 is written as 00 00 04 00.
		buffer[offset] = (byte)(value >> 24);
		buffer[offset + 1] = (byte)(value >> 16);
		buffer[offset + 2] = (byte)(value >> 8);
		buffer[offset + 3] = (byte)value;
	}
}
