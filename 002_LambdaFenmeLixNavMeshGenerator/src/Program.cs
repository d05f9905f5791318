/*
 * Turns a BSP map into a navigation mesh and writes it as a .nav file, a JSON file, or both. Main
 * parses the options, loads the BSP and builds a collision model from it. When a game directory is
 * given and the map has solid props, it adds prop triangles to that model. It then generates areas
 * and ladders, can prune them to what the player spawns reach, and writes the outputs. Props must
 * be added before NavMeshBuilder runs so that they block walkable space. A first argument of
 * "__phytest" runs a standalone prop-model dump instead.
 */
using System.Diagnostics;
using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator;

class Program
{
    static int Main(string[] args)
    {
        // Running with no arguments prints usage and returns 1, while an explicit help flag prints
        // usage and returns 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "/?")
        {
            PrintUsage();
            return args.Length == 0 ? 1 : 0;
        }

        // This is checked before args[0] is taken as the BSP path, so "__phytest" is never treated
        // as a map file.
        if (args[0] == "__phytest")
            return PhyTest(args);

        string bspPath = args[0];
        string? navPath = null;
        string? jsonPath = null;
        string? gameDir = null;
        bool writeNav = true;
        bool writeJson = true;
        bool filterSeeds = true;
        float stepSize = NavMeshBuilder.GenerationStepSize;

        // The loop starts at 1 because args[0] is always the BSP path.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The "when i + 1 < args.Length" guards make an option with no value fall through
                // to default, so "map.bsp -o" reports "Unknown option: -o" and returns 1.
                case "-o" or "--output" when i + 1 < args.Length:
                    navPath = args[++i];
                    break;
                case "--json" when i + 1 < args.Length:
                    jsonPath = args[++i];
                    break;
                case "--no-nav":
                    writeNav = false;
                    break;
                case "--no-json":
                    writeJson = false;
                    break;
                case "--no-seed-filter":
                    filterSeeds = false;
                    break;
                case "--game" when i + 1 < args.Length:
                    gameDir = args[++i];
                    break;
                case "--step" when i + 1 < args.Length:
                    // The range check is inclusive: 5 and 200 pass, while 4.9 and 200.1 are
                    // rejected. A value that does not parse is rejected the same way.
                    if (!float.TryParse(args[++i], out stepSize) || stepSize < 5 || stepSize > 200)
                    {
                        Console.Error.WriteLine("--step must be a number between 5 and 200.");
                        return 1;
                    }
                    break;
                default:
                    Console.Error.WriteLine($"Unknown option: {args[i]}");
                    PrintUsage();
                    return 1;
            }
        }

        if (!File.Exists(bspPath))
        {
            Console.Error.WriteLine($"File not found: {bspPath}");
            return 1;
        }

        // For "maps/x.bsp" the stem is the absolute "…/maps/x", so the default outputs are "x.nav"
        // and "x.nav.json" beside the BSP.
        string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(bspPath))!,
                                   Path.GetFileNameWithoutExtension(bspPath));
        // The ??= keeps any path given with -o or --json.
        navPath ??= stem + ".nav";
        jsonPath ??= stem + ".nav.json";

        // Only InvalidDataException becomes exit code 1 with a message. Any other exception
        // escapes Main.
        try
        {
            var total = Stopwatch.StartNew();
            Console.WriteLine($"Loading {bspPath} ...");
            BspFile bsp = BspFile.Load(bspPath);
            Console.WriteLine($"  VBSP version {bsp.Version}: {bsp.Brushes.Length} brushes, {bsp.Faces.Length} faces, " +
                              $"{bsp.DispInfos.Length} displacements");

            Console.WriteLine("Building collision model ...");
            var collision = new BspCollision(bsp);
            Console.WriteLine($"  {collision.BrushCount} solid brushes, {collision.DisplacementTriCount} displacement triangles");

            // This list stays empty unless prop geometry is loaded, so the JSON then carries no
            // prop triangles.
            List<(Vector3 A, Vector3 B, Vector3 C)> exportTriangles = new();
            var allProps = bsp.GetStaticProps().Concat(bsp.GetEntityProps()).ToList();
            // Props with Solid == 0 have no collision, so GameContent is created only when at
            // least one prop is solid.
            int solidInBsp = allProps.Count(p => p.Solid != 0);
            if (gameDir != null && solidInBsp > 0)
            {
                var content = new GameContent(gameDir);
                var propResult = PropGeometry.Build(allProps, content);
                exportTriangles = propResult.Triangles;
                // Each prop instance is added as its own triangle group rather than as the
                // flattened Triangles list.
                foreach (var instance in propResult.SolidInstances)
                    collision.AddSolidTriangles(instance);
                Console.WriteLine($"  {propResult.SolidProps} solid props -> {propResult.Triangles.Count} collision triangles " +
                                  $"({content.MountedArchives} VPKs mounted)");
                // The message names at most four unresolved models and appends ", ..." when there
                // are more.
                if (propResult.UnresolvedProps > 0)
                    Console.WriteLine($"  warning: {propResult.UnresolvedProps} props skipped, collision not found: " +
                                      string.Join(", ", propResult.UnresolvedModels.Take(4)) +
                                      (propResult.UnresolvedModels.Count > 4 ? ", ..." : ""));
            }
            else if (solidInBsp > 0)
            {
                Console.WriteLine($"  note: {solidInBsp} solid props ignored; pass --game <dir> to include their collision");
            }

            Console.WriteLine($"  world bounds: ({collision.WorldMins.X:F0} {collision.WorldMins.Y:F0} {collision.WorldMins.Z:F0}) " +
                              $"to ({collision.WorldMaxs.X:F0} {collision.WorldMaxs.Y:F0} {collision.WorldMaxs.Z:F0})");

            Console.WriteLine($"Generating nav mesh (step size {stepSize}) ...");
            // The same step size goes to the area builder and the ladder builder.
            var builder = new NavMeshBuilder(collision) { StepSize = stepSize };
            var areas = builder.Build(Console.WriteLine);
            // Ladders are built against the full area list, and both lists then go through the
            // reachability filter together.
            var ladders = NavLadderBuilder.Build(bsp, collision, areas, stepSize);
            if (ladders.Count > 0)
                Console.WriteLine($"  built {ladders.Count} ladders");

            // Source nav generation only keeps areas reachable from the map's player spawns.
            if (filterSeeds)
            {
                // The match is an ordinal prefix test, so any classname that begins with
                // "info_player" counts as a seed.
                var seeds = bsp.GetEntityOrigins()
                    .Where(e => e.Classname.StartsWith("info_player", StringComparison.Ordinal))
                    .Select(e => e.Origin)
                    .ToList();
                if (seeds.Count > 0)
                {
                    int before = areas.Count;
                    (areas, ladders) = NavMeshBuilder.FilterReachable(areas, ladders, seeds);
                    Console.WriteLine($"  reachability filter ({seeds.Count} spawn points): {before} -> {areas.Count} areas, {ladders.Count} ladders");
                }
                else
                {
                    Console.WriteLine("  no info_player_* spawns found; keeping all areas");
                }
            }

            // Exit code 2 marks an empty result, which can come from generation itself or from the
            // reachability filter.
            if (areas.Count == 0)
            {
                Console.Error.WriteLine("No walkable areas found - nothing to write.");
                return 2;
            }

            if (writeNav)
            {
                NavFileWriter.Write(navPath, areas, ladders, bsp.FileSize);
                Console.WriteLine($"Wrote {navPath} ({new FileInfo(navPath).Length:N0} bytes, {areas.Count} areas, {ladders.Count} ladders)");
            }

            if (writeJson)
            {
                NavJsonExporter.Write(jsonPath, Path.GetFileNameWithoutExtension(bspPath), areas, ladders, exportTriangles);
                Console.WriteLine($"Wrote {jsonPath} ({new FileInfo(jsonPath).Length:N0} bytes)");
            }

            Console.WriteLine($"Done in {total.Elapsed.TotalSeconds:F1}s.");
            return 0;
        }
        catch (InvalidDataException e)
        {
            Console.Error.WriteLine($"Error: {e.Message}");
            return 1;
        }
    }

    /// <summary>Diagnostic: load a game's prop model and dump what could be parsed from it.</summary>
    static int PhyTest(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: __phytest <gameDir> <models/x.mdl>");
            return 1;
        }
        var content = new GameContent(args[1]);
        Console.WriteLine($"{content.MountedArchives} VPKs mounted, {content.MountedExternalPaths} external mounts, " +
                          $"{content.IndexedFileCount:N0} models indexed");
        // Dropping ".mdl" gives a base path that is then reused for both the .mdl and the .phy
        // reads.
        string logical = args[2].EndsWith(".mdl") ? args[2][..^4] : args[2];
        // FindIndexed is asked for at most 5 matches on the bare file name. DefaultIfEmpty prints
        // "(none)" when there are no matches.
        Console.WriteLine($"index entries matching '{Path.GetFileNameWithoutExtension(args[2])}': " +
                          string.Join(", ", content.FindIndexed(Path.GetFileNameWithoutExtension(args[2]), 5).DefaultIfEmpty("(none)")));

        byte[]? mdl = content.ReadFile(logical + ".mdl");
        if (mdl != null && StudioModel.TryGetHullBox(mdl, out var hmins, out var hmaxs))
            Console.WriteLine($"MDL hull box: ({hmins.X:F1} {hmins.Y:F1} {hmins.Z:F1}) to ({hmaxs.X:F1} {hmaxs.Y:F1} {hmaxs.Z:F1})");
        else
            Console.WriteLine("MDL: not found or no hull box");

        byte[]? phy = content.ReadFile(logical + ".phy");
        var tris = new List<(Vector3, Vector3, Vector3)>();
        int solids = 0;
        if (phy != null && StudioModel.TryGetPhyTriangles(phy, tris, out solids))
        {
            // The bounds start at the extreme float values, so the first vertex sets both lo and
            // hi.
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            foreach (var (a, b, c) in tris)
                foreach (var v in new[] { a, b, c })
                {
                    lo = Vector3.Min(lo, v);
                    hi = Vector3.Max(hi, v);
                }
            Console.WriteLine($"PHY: {solids} solids, {tris.Count} triangles, bounds ({lo.X:F1} {lo.Y:F1} {lo.Z:F1}) to ({hi.X:F1} {hi.Y:F1} {hi.Z:F1})");
        }
        else
        {
            Console.WriteLine(phy == null ? "PHY: not found" : "PHY: parse failed");
        }

        if (phy != null)
        {
            Console.WriteLine($"PHY file: {phy.Length} bytes; first 96:");
            // The dump covers the first 96 bytes in rows of 16 and stops early for shorter files.
            // Bytes 32 to 126 show as ASCII and all others as '.'.
            for (int i = 0; i < 96 && i < phy.Length; i += 16)
            {
                string hex = string.Join(" ", phy.Skip(i).Take(16).Select(b => b.ToString("x2")));
                string ascii = new string(phy.Skip(i).Take(16).Select(b => b is >= 32 and < 127 ? (char)b : '.').ToArray());
                // The hex column is padded to 48 characters, which is 16 bytes of "xx " each, so
                // the ASCII column lines up on short rows.
                Console.WriteLine($"  {i:x4}: {hex,-48} {ascii}");
            }
        }
        return 0;
    }

    static void PrintUsage()
    {
        Console.WriteLine("""
            NavMeshGenerator - generates a navigation mesh from a Source engine BSP.

            Usage:
              NavMeshGenerator <map.bsp> [options]

            Options:
              -o, --output <file>   Output .nav path        (default: <map>.nav)
              --json <file>         Output JSON path        (default: <map>.nav.json)
              --no-nav              Skip writing the .nav file
              --no-json             Skip writing the JSON file
              --step <units>        Grid sampling step size (default: 25)
              --no-seed-filter      Keep areas unreachable from player spawns
              --game <dir>          Game install dir (e.g. .../GarrysMod) used to
                                    load prop collision models from VPKs

            The .nav file uses format version 16 (CS:GO). The JSON file can be
            viewed together with the .bsp in the web viewer (web/index.html).
            """);
    }
}
