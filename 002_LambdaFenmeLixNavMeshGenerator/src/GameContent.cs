using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lambda.FenmeLix.NavMeshGenerator
{
    /// Resolves game files (e.g. models/*.mdl) against the VPK archives and loose directories an installed
    /// game ships, mounted from the game directory tree, the SearchPaths of every gameinfo.txt in it
    /// and the external paths listed in its mount.cfg files.
    public sealed class GameContent
    {
        private readonly Dictionary<string, VpkEntry> _vpkFiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _looseRoots = new();
        private readonly HashSet<string> _mountedVpks = new(StringComparer.OrdinalIgnoreCase);

        public int MountedArchives { get; private set; }
        public int MountedExternalPaths { get; private set; }

        private readonly HashSet<string> _mountedTrees = new(StringComparer.OrdinalIgnoreCase);

        public GameContent(string rootDir)
        {
            if (!Directory.Exists(rootDir)) throw new DirectoryNotFoundException(rootDir);

            rootDir = Path.GetFullPath(rootDir);

            MountTree(rootDir);

            // Every gameinfo.txt anywhere under the root is honoured; one that fails to parse only
            // logs a warning and the rest still mount.
            foreach (var gameInfo in Directory.EnumerateFiles(rootDir, "gameinfo.txt", SearchOption.AllDirectories))
            {
                try
                {
                    MountGameInfoSearchPaths(gameInfo, rootDir);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Warning: failed to parse {gameInfo}: {ex.Message}");
                }
            }

            // A mount.cfg inside a cfg directory lists external content directories to mount as well.
            foreach (var mountCfg in Directory.EnumerateFiles(rootDir, "mount.cfg", SearchOption.AllDirectories))
            {
                // Only mount.cfg files whose directory name ends in "cfg" are read; others with
                // that name are skipped.
                if (!Path.GetDirectoryName(mountCfg)!.EndsWith("cfg", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var value in ParseKeyValuePairs(File.ReadAllText(mountCfg)))
                {
                    var externalPath = value.Replace('\\', '/');
                    // Counted only when the directory exists and MountTree actually mounted it, so
                    // a duplicate or nested path adds nothing.
                    if (Directory.Exists(externalPath) && MountTree(Path.GetFullPath(externalPath))) MountedExternalPaths++;
                }
            }
        }

        /// Mounts a loose directory tree: every *_dir.vpk under it, and every directory that holds a
        /// "models" subtree as a loose root (or the parent, if the tree itself is a models/ root).
        /// Returns false if the tree or one of its parents is already mounted.
        private bool MountTree(string dir)
        {
            dir = Path.GetFullPath(dir);
            // Add before the parent check, so a tree already covered by a mounted parent is still
            // recorded but returns false and mounts nothing twice.
            if (!_mountedTrees.Add(dir)) return false;
            // Only a parent prefix with a separator counts, so "C:/game" does not cover
            // "C:/gameplay".
            foreach (var seen in _mountedTrees)
                if (seen != dir && dir.StartsWith(seen + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;

            foreach (var vpkPath in Directory.EnumerateFiles(dir, "*_dir.vpk", SearchOption.AllDirectories)) MountVpkSafe(vpkPath);

            // Every directory above a "models" folder becomes a loose root, so a relative path
            // like "models/x.mdl" resolves directly under it.
            foreach (var models in Directory.EnumerateDirectories(dir, "models", SearchOption.AllDirectories))
                _looseRoots.Add(Path.GetDirectoryName(models)!);
            if (Path.GetFileName(dir).Equals("models", StringComparison.OrdinalIgnoreCase))
                _looseRoots.Add(Path.GetDirectoryName(dir)!);
            return true;
        }

        /// A VPK may be reached through several mounts; never index the same VPK twice.
        private void MountVpkSafe(string dirVpkPath)
        {
            dirVpkPath = Path.GetFullPath(dirVpkPath);
            // The full path is the dedup key, so the same archive reached through gameinfo and the
            // tree walk is indexed once; a failed mount stays in the set and is not retried.
            if (!_mountedVpks.Add(dirVpkPath)) return;
            try { MountVpk(dirVpkPath); MountedArchives++; }
            catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to mount {dirVpkPath}: {ex.Message}"); }
        }

        /// Reads a game's own gameinfo.txt SearchPaths block and mounts every content path/VPK listed
        /// there, i.e. what the game's engine actually loads, rather than guessing VPK filenames.
        private void MountGameInfoSearchPaths(string gameInfoPath, string rootDir)
        {
            var baseDir = Path.GetDirectoryName(Path.GetFullPath(gameInfoPath))!;
            var tokens = Tokenize(File.ReadAllText(gameInfoPath));
            int searchPaths = tokens.FindIndex(t => t.Equals("SearchPaths", StringComparison.OrdinalIgnoreCase));
            if (searchPaths < 0 || searchPaths + 1 >= tokens.Count || tokens[searchPaths + 1] != "{") return;

            // Entries are read as key/value pairs until the closing brace; a nested block stops
            // the scan rather than being skipped.
            for (int i = searchPaths + 2; i + 1 < tokens.Count && tokens[i] != "}"; i += 2)
            {
                if (tokens[i + 1] == "{" || tokens[i + 1] == "}") break;
                var raw = tokens[i + 1].Replace('\\', '/')
                    .Replace("|gameinfo_path|", baseDir.Replace('\\', '/') + "/", StringComparison.OrdinalIgnoreCase)
                    .Replace("|all_source_engine_paths|", rootDir.Replace('\\', '/') + "/", StringComparison.OrdinalIgnoreCase);
                if (raw.EndsWith("/.")) raw = raw[..^2];
                bool recursive = raw.EndsWith("/*");
                if (recursive) raw = raw[..^2];

                // A relative entry is resolved against rootDir, not the working directory.
                if (!Path.IsPathRooted(raw)) raw = Path.Combine(rootDir, raw);

                if (raw.EndsWith(".vpk", StringComparison.OrdinalIgnoreCase))
                {
                    // For example "hl2/hl2_misc.vpk" becomes "hl2/hl2_misc_dir.vpk".
                    var withoutExt = raw[..^4];
                    // Try the directory archive ("name_dir.vpk") first, since the plain
                    // ".vpk" filename may not exist at all.
                    var dirPath = withoutExt + "_dir.vpk";
                    if (File.Exists(dirPath)) MountVpkSafe(dirPath);
                    else if (File.Exists(raw)) MountVpkSafe(raw);
                }
                else if (recursive && Directory.Exists(raw))
                {
                    // Only direct subdirectories are mounted here; MountTree then walks each one
                    // recursively.
                    foreach (var sub in Directory.EnumerateDirectories(raw)) MountTree(sub);
                }
                else if (Directory.Exists(raw))
                {
                    MountTree(raw);
                }
            }
        }

        /// Tokenizes KeyValues text into quoted or bare strings and braces, skipping // comments -
        /// enough to find a SearchPaths block, not a general-purpose KV parser.
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '{' || c == '}') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '"')
                {
                    // An unterminated quote ends tokenizing; tokens found so far are still
                    // returned.
                    var end = text.IndexOf('"', i + 1);
                    if (end < 0) break;
                    tokens.Add(text[(i + 1)..end]);
                    i = end + 1;
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '{' && text[i] != '}') i++;
                tokens.Add(text[start..i]);
            }
            return tokens;
        }

        /// Returns the values of the key-value pairs in the first {} block (e.g. of a mount.cfg).
        private static List<string> ParseKeyValuePairs(string text)
        {
            var tokens = Tokenize(text);
            var result = new List<string>();
            int open = tokens.IndexOf("{");
            if (open < 0) return result;
            // Same pair walk as the SearchPaths block: keys are discarded and only values are
            // kept.
            for (int i = open + 1; i + 1 < tokens.Count && tokens[i] != "}"; i += 2)
            {
                if (tokens[i + 1] == "{" || tokens[i + 1] == "}") break;
                result.Add(tokens[i + 1]);
            }
            return result;
        }

        /// Lists indexed paths containing `contains` - diagnostics for a missing target resource.
        public IEnumerable<string> FindIndexed(string contains, int limit = 10)
            => _vpkFiles.Keys.Where(k => k.Contains(contains, StringComparison.OrdinalIgnoreCase)).Take(limit);
        public int IndexedFileCount => _vpkFiles.Count;

        /// Reads a file from a loose root or a VPK entry by its relative path.
        /// Returns null if not found anywhere.
        public byte[]? ReadFile(string relativePath)
        {
            // Keys are stored with forward slashes and no leading slash, so the lookup is
            // normalized the same way.
            relativePath = relativePath.Replace('\\', '/').TrimStart('/');

            // Loose files win over VPK entries, in the order roots were mounted.
            foreach (var root in _looseRoots)
            {
                var full = Path.Combine(root, relativePath);
                if (File.Exists(full)) return File.ReadAllBytes(full);
            }

            if (_vpkFiles.TryGetValue(relativePath, out var entry))
            {
                // The result is the preload bytes followed by the archive bytes; an entry with
                // length zero is preload only.
                var data = new byte[entry.Preload.Length + entry.EntryLength];
                entry.Preload.CopyTo(data, 0);
                if (entry.EntryLength > 0)
                {
                    // Archive index 32767 means the data sits in the _dir.vpk itself after the
                    // tree; otherwise "x_dir.vpk" with index 3 reads "x_003.vpk".
                    string archivePath = entry.ArchiveIndex == 32767
                        ? entry.DirVpkPath
                        : entry.DirVpkPath[..^"dir.vpk".Length] + $"{entry.ArchiveIndex:000}.vpk";
                    // Offsets inside the _dir.vpk are relative to the end of the tree, while
                    // offsets in numbered archives are absolute.
                    long offset = entry.ArchiveIndex == 32767 ? entry.DataStart + (long)entry.EntryOffset : entry.EntryOffset;
                    using var archive = File.OpenRead(archivePath);
                    archive.Position = offset;
                    archive.ReadExactly(data, entry.Preload.Length, (int)entry.EntryLength);
                }
                return data;
            }

            return null;
        }

        private void MountVpk(string dirVpkPath)
        {
            using var br = new BinaryReader(File.OpenRead(dirVpkPath));
            uint signature = br.ReadUInt32();
            if (signature != 0x55AA1234) throw new InvalidDataException("bad VPK signature");

            uint version = br.ReadUInt32();
            uint treeSize = br.ReadUInt32();
            // Version 2 adds four uint32 size fields to the header.
            if (version == 2) br.BaseStream.Seek(16, SeekOrigin.Current); // file data size, archive MD5 size, other MD5 size, signature size - not needed for a read-only index
            else if (version != 1) throw new InvalidDataException($"unsupported VPK version {version}");

            // Header is 12 bytes for v1 or 28 for v2, so with a 1000-byte tree the embedded data
            // starts at 1012 or 1028.
            uint dataStart = (uint)br.BaseStream.Position + treeSize;

            string ReadString()
            {
                var sb = new StringBuilder();
                byte b;
                while ((b = br.ReadByte()) != 0) sb.Append((char)b);
                return sb.ToString();
            }

            while (true)
            {
                var ext = ReadString();
                if (ext.Length == 0) break;
                // Only model (.mdl) and collision (.phy) files are indexed.
                bool indexFile = ext == "mdl" || ext == "phy";

                while (true)
                {
                    var path = ReadString();
                    if (path.Length == 0) break;

                    while (true)
                    {
                        var name = ReadString();
                        if (name.Length == 0) break;

                        br.ReadUInt32(); // CRC
                        ushort preload = br.ReadUInt16();
                        ushort archive = br.ReadUInt16();
                        uint offset = br.ReadUInt32();
                        uint length = br.ReadUInt32();
                        br.ReadUInt16(); // terminator
                        // Preload bytes must be consumed even for skipped extensions to keep the
                        // reader aligned on the next entry.
                        var preloadData = preload > 0 ? br.ReadBytes(preload) : Array.Empty<byte>();

                        if (!indexFile) continue;

                        // A single space as the directory means the file sits at the archive root.
                        var relativePath = path == " " ? $"{name}.{ext}" : $"{path}/{name}.{ext}";
                        // The first VPK to index a path wins; later duplicates are ignored.
                        _vpkFiles.TryAdd(relativePath, new VpkEntry(dirVpkPath, archive, offset, length, preloadData, dataStart));
                    }
                }
            }
        }

        private readonly struct VpkEntry(string dir, ushort ai, uint off, uint len, byte[] preload, uint dataStart)
        {
            public readonly string DirVpkPath = dir;
            public readonly ushort ArchiveIndex = ai;
            public readonly uint EntryOffset = off;
            public readonly uint EntryLength = len;
            public readonly byte[] Preload = preload;
            public readonly uint DataStart = dataStart;
        }
    }
}
