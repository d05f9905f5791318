/*
 * Builds an ordered set of loose-file directories and mounted VPK archives for one game directory,
 * then resolves relative paths against them. The constructor fills both lists in a fixed order:
 * gameinfo.txt "Game" paths, the game directory, cfg/mount.cfg entries, the sibling "sourceengine"
 * directory, and finally one garrysmod_dir.vpk. OpenRead checks archives before directories, each
 * list in the order it was added, so the earliest mount wins. Directories and archives are
 * deduplicated by full path, case-insensitively, so a path named twice keeps its first position.
 */
using Lambda.CAT.AutoRadar.Application;
using Lambda.CAT.AutoRadar.Vdf;

namespace Lambda.CAT.AutoRadar.Source;

internal sealed class SourceFileSystem
{
    /// <summary>
    /// Maps a mount key, from a mount.cfg line or the literal "sourceengine", to the directory VPK
    /// expected inside that directory; keys match case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> MountPakDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cstrike"] = "cstrike_pak_dir.vpk",
        ["csgo"] = "pak01_dir.vpk",
        ["sourceengine"] = "hl2_misc_dir.vpk",
        ["tf"] = "tf2_misc_dir.vpk",
        ["hl2"] = "hl2_misc_dir.vpk",
        ["episodic"] = "ep1_pak_dir.vpk",
        ["ep2"] = "ep2_pak_dir.vpk"
    };

    private readonly string _gamePath;
    private readonly string _exePath;
    private readonly List<string> _searchPaths = [];
    private readonly List<VpkArchive> _archives = [];

    public SourceFileSystem(string gamePath)
    {
        _gamePath = Path.GetFullPath(gamePath);
        // Parent of the game directory; for "C:\Games\hl2\cstrike" this is "C:\Games\hl2". A
        // directory with no parent falls back to itself.
        _exePath = Directory.GetParent(_gamePath)?.FullName ?? _gamePath;

        // gameinfo.txt is read before the game directory is added, so its Game paths take lookup
        // priority.
        var gameInfo = Path.Combine(_gamePath, "gameinfo.txt");
        if (File.Exists(gameInfo))
            LoadGameInfo(gameInfo);

        AddSearchPath(_gamePath);
        MountKnownVpks(_gamePath);

        var mountCfg = Path.Combine(_gamePath, "cfg", "mount.cfg");
        if (File.Exists(mountCfg))
            LoadMountCfg(mountCfg);

        var sourceEngine = Path.Combine(_exePath, "sourceengine");
        AddSearchPath(sourceEngine);
        MountNamedVpk("sourceengine", sourceEngine);
        // Runs last so it can scan every search path gathered above.
        MountGarrysModVpk();
    }

    /// <summary>
    /// Returns null when neither an archive nor a directory has the file; the caller owns any
    /// stream returned.
    /// </summary>
    public Stream? OpenRead(string relativePath)
    {
        // For example "\Materials\Foo.vmt" becomes "materials/foo.vmt"; the loose-file lookup
        // below uses this lowercased form too.
        relativePath = Normalize(relativePath);

        foreach (var archive in _archives)
        {
            var stream = archive.Open(relativePath);
            if (stream is not null)
                return stream;
        }

        foreach (var root in _searchPaths)
        {
            var file = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(file))
                return File.OpenRead(file);
        }

        return null;
    }

    public void DebugInfo()
    {
        ConsoleLog.Stat("search paths", _searchPaths.Count);
        ConsoleLog.Stat("VPK archives", _archives.Count);
    }

    private void LoadGameInfo(string path)
    {
        var root = ValveKeyValues.Parse(File.ReadAllText(path));
        // Takes the first SearchPaths block found depth-first anywhere in the tree.
        var fileSystem = root.Descendants("SearchPaths").FirstOrDefault();
        if (fileSystem is null)
            return;

        foreach (var search in fileSystem.Values.Where(v => v.Key.Equals("Game", StringComparison.OrdinalIgnoreCase)))
        {
            // Tokens expand with a trailing separator, so "|gameinfo_path|." becomes the game
            // directory followed by "/.".
            var resolved = search.Value
                .Replace("|gameinfo_path|", _gamePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                .Replace("|all_source_engine_paths|", _exePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

            // Relative entries resolve against the game directory's parent.
            if (!Path.IsPathRooted(resolved))
                resolved = Path.Combine(_exePath, resolved);

            AddSearchPath(resolved);
            MountKnownVpks(resolved);
        }
    }

    private void LoadMountCfg(string path)
    {
        // Each line is read on its own; lines without two tokens, such as braces or a lone key,
        // are skipped.
        foreach (var line in File.ReadLines(path))
        {
            var pair = ValveKeyValues.TryReadFlatPair(line);
            if (pair is null)
                continue;

            // Backslashes are converted and environment variables such as %ProgramFiles% expanded
            // before the path is made absolute.
            var dir = NormalizeDirectory(pair.Value.Value);
            if (!Directory.Exists(dir))
                continue;

            AddSearchPath(dir);
            MountNamedVpk(pair.Value.Key, dir);
            MountKnownVpks(dir);
        }
    }

    private void MountNamedVpk(string key, string path)
    {
        if (!MountPakDirs.TryGetValue(key, out var file))
            return;

        MountVpk(Path.Combine(path, file));
    }

    private void MountGarrysModVpk()
    {
        foreach (var path in _searchPaths)
        {
            // Only the first search path holding this file mounts it.
            if (MountVpk(Path.Combine(path, "garrysmod_dir.vpk")))
                return;
        }
    }

    private void MountKnownVpks(string path)
    {
        if (!Directory.Exists(path))
            return;

        foreach (var file in Directory.EnumerateFiles(path, "*_dir.vpk"))
            MountVpk(file);
    }

    private bool MountVpk(string dirFile)
    {
        // Missing files, and files already mounted under the same full path, return false.
        if (!File.Exists(dirFile) || _archives.Any(a => a.DirPath.Equals(Path.GetFullPath(dirFile), StringComparison.OrdinalIgnoreCase)))
            return false;

        try
        {
            _archives.Add(new VpkArchive(dirFile));
            return true;
        }
        catch
        {
            ConsoleLog.Warning($"Failed to mount VPK '{dirFile}'.");
            return false;
        }
    }

    private void AddSearchPath(string path)
    {
        path = Path.GetFullPath(path);
        // Directories that do not exist are silently dropped.
        if (Directory.Exists(path) && !_searchPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            _searchPaths.Add(path);
    }

    private static string NormalizeDirectory(string path) =>
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Replace('\\', Path.DirectorySeparatorChar)));

    private static string Normalize(string value) => value.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
}
