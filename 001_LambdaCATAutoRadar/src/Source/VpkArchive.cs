/*
 * Indexes a VPK package from its directory file, then serves single files from it. The constructor
 * reads the header and walks the tree of extension, directory and file names, recording for each
 * file where its preloaded bytes lie in the directory file and where the rest lies in a numbered
 * archive or after the tree. Open looks up a path ignoring case and joins both parts into one
 * memory stream, opening the needed files anew on each call.
 */
namespace Lambda.CAT.AutoRadar.Source;

internal sealed class VpkArchive
{
    private const uint Signature = 0x55AA1234;
    private readonly string _dirPath;
    private readonly string _archivePrefix;
    private readonly uint _treeOffset;
    private readonly uint _treeSize;
    private readonly Dictionary<string, VpkEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public VpkArchive(string dirPath)
    {
        _dirPath = Path.GetFullPath(dirPath);
        // Expects the path to end in "_dir.vpk": "pak01_dir.vpk" gives "pak01", so archive 3 is
        // later read from "pak01_003.vpk".
        _archivePrefix = dirPath[..^"_dir.vpk".Length];
        using var directory = File.OpenRead(dirPath);
        using var reader = new BinaryReader(directory, System.Text.Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != Signature) throw new InvalidDataException("Invalid VPK signature.");
        uint version = reader.ReadUInt32();
        _treeSize = reader.ReadUInt32();
        // A version 2 header has 16 more bytes after the tree size, skipped so the tree offset
        // points at the first name.
        if (version == 2) directory.Position += 16;
        _treeOffset = (uint)directory.Position;
        do
        {
            string extension = ReadNullString(reader);
            // An empty extension name ends the tree; empty directory and file names likewise end
            // their own levels.
            if (extension.Length == 0) break;
            while (true)
            {
                string directoryName = ReadNullString(reader);
                if (directoryName.Length == 0) break;
                while (true)
                {
                    string fileName = ReadNullString(reader);
                    if (fileName.Length == 0) break;
                    // Fields are read in file order: CRC, preload length, archive index, data
                    // offset, data length.
                    var entry = new VpkEntry(reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt32(), reader.ReadUInt32(), 0);
                    if (reader.ReadUInt16() != ushort.MaxValue) throw new InvalidDataException("Invalid VPK directory terminator.");
                    // Preload bytes follow the terminator directly, so their position is recorded
                    // here and then skipped.
                    entry = entry with { PreloadOffset = (uint)directory.Position };
                    if (entry.PreloadBytes > 0) directory.Position += entry.PreloadBytes;
                    // The root directory, stored as " ", or an empty one would give a leading space
                    // and slash, which are trimmed. Keys are lowercased, and lookups also ignore case.
                    string path = $"{directoryName}/{fileName}.{extension}".TrimStart(' ', '/').ToLowerInvariant();
                    _entries[path] = entry;
                }
            }
        }
        while (directory.Position <= _treeOffset + _treeSize);
    }

    public string DirPath => _dirPath;

    public Stream? Open(string relativePath)
    {
        if (!_entries.TryGetValue(relativePath, out var entry)) return null;
        var result = new MemoryStream(entry.PreloadBytes + (int)entry.EntryLength);
        using var directory = File.OpenRead(_dirPath);
        if (entry.PreloadBytes > 0)
        {
            directory.Position = entry.PreloadOffset;
            CopyExactly(directory, result, entry.PreloadBytes);
        }
        if (entry.EntryLength > 0)
        {
            // Index 0x7FFF marks data kept in the directory file itself, after the tree.
            string path = entry.ArchiveIndex == 0x7FFF ? _dirPath : $"{_archivePrefix}_{entry.ArchiveIndex:000}.vpk";
            using var archive = File.OpenRead(path);
            // Such offsets count from the tree's end: with tree offset 28, tree size 1000 and
            // entry offset 50, reading starts at 1078.
            archive.Position = entry.ArchiveIndex == 0x7FFF ? _treeOffset + _treeSize + entry.EntryOffset : entry.EntryOffset;
            CopyExactly(archive, result, entry.EntryLength);
        }
        result.Position = 0;
        return result;
    }

    /// <summary>
    /// Throws EndOfStreamException if the source ends before count bytes are copied.
    /// </summary>
    private static void CopyExactly(Stream source, Stream destination, uint count)
    {
        Span<byte> buffer = stackalloc byte[8192];
        while (count > 0)
        {
            int read = source.Read(buffer[..(int)Math.Min((uint)buffer.Length, count)]);
            if (read == 0) throw new EndOfStreamException();
            destination.Write(buffer[..read]);
            count -= (uint)read;
        }
    }

    /// <summary>
    /// Reads up to a zero byte and decodes what came before as UTF-8; ReadByte throws if the stream
    /// ends first.
    /// </summary>
    private static string ReadNullString(BinaryReader reader)
    {
        var bytes = new List<byte>();
        while (true)
        {
            byte b = reader.ReadByte();
            if (b == 0) return System.Text.Encoding.UTF8.GetString([.. bytes]);
            bytes.Add(b);
        }
    }

    /// <summary>
    /// PreloadOffset is filled in after reading, through a with expression.
    /// </summary>
    private readonly record struct VpkEntry(uint Crc, ushort PreloadBytes, ushort ArchiveIndex, uint EntryOffset, uint EntryLength, uint PreloadOffset);
}
