/*
 * Runs the nav mesh generator through Run.Nav and checks its exit codes, its console text and the
 * .nav and .nav.json files it writes, reading them back with NavReader. Most maps are built by
 * NavMaps and written into a folder from Run.TempDir. The main run uses a copy of the committed
 * sample map. Each test reads only the files its own runs just wrote, beside the map or at paths
 * given by options. The culture test instead loads the map in-process with BspFile, so that its
 * change to the current culture applies.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Lambda.FenmeLix.NavMeshGenerator;

namespace Lambda.Tests;

public class NavGeneratorTests
{
    private const string SamplePath = "stubs/game/csgo/maps/de_sample.bsp";

    /// <summary>
    /// Passes the committed path and the bytes NavMaps.Sample builds to Run.Stub, tying the stub
    /// under stubs/game to the code that describes it.
    /// </summary>
    [Fact]
    public void SampleMapIsWhatTheBuilderWrites() => Run.Stub(SamplePath, NavMaps.Sample().Build());

    /// <summary>
    /// Each case gives the exit code, a text expected in stdout or stderr, and the arguments. Help
    /// exits 0; a bare run, unknown options and a --step outside 5 to 200 exit 1.
    /// </summary>
    [Theory]
    [InlineData(1, "Usage:")]
    [InlineData(0, "Usage:", "-h")]
    [InlineData(0, "Usage:", "--help")]
    [InlineData(1, "Unknown option: --bogus", "MAP", "--bogus")]
    [InlineData(1, "Unknown option: -o", "MAP", "-o")]
    [InlineData(1, "--step must be a number between 5 and 200.", "MAP", "--step", "4")]
    [InlineData(1, "--step must be a number between 5 and 200.", "MAP", "--step", "201")]
    [InlineData(1, "File not found:", "missing.bsp")]
    [InlineData(1, "Error: Not a VBSP file", "NOTBSP")]
    [InlineData(1, "Error: Lump 1 (offset", "TRUNCATED")]
    public void UsageAndErrors(int code, string message, params string[] args)
    {
        // All three inputs are built for every case, so the argument mapping below can hand out
        // any of them.
        var dir = Run.TempDir();
        var map = NavMaps.Room().Write(Path.Combine(dir, "room.bsp"));
        var notBsp = Path.Combine(dir, "text.bsp");
        File.WriteAllText(notBsp, "this is not a map");
        var truncated = Path.Combine(dir, "short.bsp");
        // Only the first 1100 bytes of a valid map are kept: the file still starts as a BSP but
        // ends before lump 1's data, which the TRUNCATED case expects to be reported.
        File.WriteAllBytes(truncated, File.ReadAllBytes(map)[..1100]);
        // The tokens MAP, NOTBSP and TRUNCATED become real paths. missing.bsp is put in the fresh
        // folder, so that it does not exist. Options and numbers pass through unchanged.
        var result = Run.Nav(args.Select(a => a switch { "MAP" => map, "NOTBSP" => notBsp, "TRUNCATED" => truncated, "missing.bsp" => Path.Combine(dir, a), _ => a }).ToArray());
        Assert.Equal(code, result.Code);
        Assert.Contains(message, result.Out + result.Err);
        // An unknown option must also bring the usage text on stdout.
        if (message.StartsWith("Unknown"))
            Assert.Contains("Usage:", result.Out);
    }

    [Fact]
    public void GeneratesNavAndJsonBesideTheMap()
    {
        var map = Run.SampleMapCopy();
        var dir = Path.GetDirectoryName(map)!;

        var result = Run.Nav(map);

        Assert.Equal(0, result.Code);
        Assert.Contains("VBSP version 20: ", result.Out);
        Assert.Contains("solid brushes, 32 displacement triangles", result.Out);
        Assert.Contains("reachability filter (2 spawn points)", result.Out);
        var nav = NavReader.Read(Path.Combine(dir, "de_sample.nav"));
        Assert.Equal(0xFEEDFACE, nav.Magic);
        Assert.Equal(16u, nav.Version);
        // The header records the byte length of the map the mesh was built from.
        Assert.Equal((uint)new FileInfo(map).Length, nav.BspSize);
        // The summary repeats the file size in the current culture's N0 grouping, and the area and
        // ladder counts read back from the file.
        Assert.Contains($"Wrote {Path.Combine(dir, "de_sample.nav")} ({new FileInfo(Path.Combine(dir, "de_sample.nav")).Length:N0} bytes, {nav.Areas.Count} areas, {nav.Ladders.Count} ladders)", result.Out);
        // Area ids run 1, 2, 3 and on in file order, with no gaps.
        Assert.Equal(Enumerable.Range(1, nav.Areas.Count).Select(i => (uint)i), nav.Areas.Select(a => a.Id));

        // The JSON carries the same areas, corners, connections and ladders as the .nav.
        var json = NavReader.Json(Path.Combine(dir, "de_sample.nav.json"));
        Assert.Equal("de_sample", json.GetProperty("map").GetString());
        // propTris is JSON null when no --game folder is given.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("propTris").ValueKind);
        var areas = json.GetProperty("areas").EnumerateArray().ToList();
        Assert.Equal(nav.Areas.Count, areas.Count);
        foreach (var area in areas)
        {
            var record = nav.Area(area.GetProperty("id").GetUInt32());
            var corners = area.GetProperty("corners").EnumerateArray().Select(c => c.EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToArray();
            Assert.Equal(new[] { record.Nw.X, record.Nw.Y, record.Nw.Z }, corners[0]);
            // Corners go NW, NE, SE, SW. The record holds only Nw and Se in full, so NE and SW
            // each take one axis from both, plus their own NeZ or SwZ height.
            Assert.Equal(new[] { record.Se.X, record.Nw.Y, record.NeZ }, corners[1]);
            Assert.Equal(new[] { record.Se.X, record.Se.Y, record.Se.Z }, corners[2]);
            Assert.Equal(new[] { record.Nw.X, record.Se.Y, record.SwZ }, corners[3]);
            var names = new[] { "north", "east", "south", "west" };
            for (var d = 0; d < 4; d++)
                Assert.Equal(record.Connections[d], area.GetProperty("connections").GetProperty(names[d]).EnumerateArray().Select(v => v.GetUInt32()));
        }
        // Ladders come in the same order and with the same ids as in the .nav.
        Assert.Equal(nav.Ladders.Select(l => l.Id), json.GetProperty("ladders").EnumerateArray().Select(l => l.GetProperty("id").GetUInt32()));
    }

    [Fact]
    public void OutputOptions()
    {
        var dir = Run.TempDir();
        var map = NavMaps.Room().Write(Path.Combine(dir, "room.bsp"));
        var nav = Path.Combine(dir, "out", "custom.nav");
        var json = Path.Combine(dir, "out", "custom.json");
        Directory.CreateDirectory(Path.Combine(dir, "out"));

        Assert.Equal(0, Run.Nav(map, "-o", nav, "--json", json, "--step", "50").Code);
        Assert.True(File.Exists(json));
        // With -o given, nothing is written under the default name beside the map.
        Assert.False(File.Exists(Path.Combine(dir, "room.nav")));
        // A 50-unit step puts every area's north-west X and south-east Y on a multiple of 50, such
        // as 150 or -200.
        Assert.All(NavReader.Read(nav).Areas, a => Assert.True(a.Nw.X % 50 == 0 && a.Se.Y % 50 == 0));

        Assert.Equal(0, Run.Nav(map, "--no-nav").Code);
        Assert.False(File.Exists(Path.Combine(dir, "room.nav")));
        Assert.True(File.Exists(Path.Combine(dir, "room.nav.json")));
        // The JSON from the --no-nav run is removed, so the --no-json check sees only what that
        // run writes.
        File.Delete(Path.Combine(dir, "room.nav.json"));
        Assert.Equal(0, Run.Nav(map, "--no-json").Code);
        Assert.True(File.Exists(Path.Combine(dir, "room.nav")));
        Assert.False(File.Exists(Path.Combine(dir, "room.nav.json")));
    }

    [Fact]
    public void LadderBrushAndUseableLadderJoinBottomAndTopAreas()
    {
        var dir = Run.TempDir();
        var result = Run.Nav(NavMaps.Room().Write(Path.Combine(dir, "room.bsp")));
        Assert.Contains("built 2 ladders", result.Out);
        var nav = NavReader.Read(Path.Combine(dir, "room.nav"));
        var json = NavReader.Json(Path.Combine(dir, "room.nav.json")).GetProperty("ladders").EnumerateArray().ToList();

        // The brush ladder faces east, away from the platform; the entity ladder faces south.
        foreach (var (x, y, dir_) in new[] { (388f, 256f, 1u), (256f, 392f, 2u) })
        {
            var ladder = nav.Ladders.Single(l => l.Top.X == x && l.Top.Y == y);
            Assert.Equal(dir_, ladder.Dir);
            Assert.Equal(128f, ladder.Top.Z);
            Assert.Equal(0f, ladder.Bottom.Z);
            Assert.Equal(0f, nav.Area(ladder.Bottom_).Nw.Z);
            // Exactly one of the four top slots names an area; the others hold 0.
            var top = nav.Area(ladder.Tops.Single(t => t != 0));
            Assert.Equal(128f, top.Se.Z);
            // An area's first ladder list holds the ladders it is the bottom of, and its second
            // the ladders it is the top of.
            Assert.Contains(ladder.Id, nav.Area(ladder.Bottom_).Ladders[0]);
            Assert.Contains(ladder.Id, top.Ladders[1]);
            var exported = json.Single(l => l.GetProperty("id").GetUInt32() == ladder.Id);
            Assert.Equal(ladder.Bottom_, exported.GetProperty("bottomArea").GetUInt32());
            Assert.Equal([top.Id], exported.GetProperty("tops").EnumerateArray().Select(t => t.GetUInt32()));
        }
    }

    [Fact]
    public void ReachabilityFromSpawns()
    {
        var dir = Run.TempDir();
        var map = NavMaps.Room().Write(Path.Combine(dir, "room.bsp"));
        Assert.Equal(0, Run.Nav(map).Code);
        var filtered = NavReader.Read(Path.Combine(dir, "room.nav"));
        // Nothing in the sealed box (x 700 to 956) is kept, and every kept area is reachable.
        Assert.DoesNotContain(filtered.Areas, a => a.Nw.X >= 700);
        // A walk over connections and ladders from a floor area near the terrorist spawn at (-256,
        // 0) reaches every kept area, so the filter leaves no island.
        Assert.Equal(filtered.Areas.Count, filtered.ReachableFrom(filtered.Areas.First(a => a.Nw.X < -200 && a.Nw.Z == 0).Id).Count);

        // --no-seed-filter keeps the sealed box's floor at z 0 and its roof top at z 144.
        Assert.Equal(0, Run.Nav(map, "--no-seed-filter").Code);
        var all = NavReader.Read(Path.Combine(dir, "room.nav"));
        Assert.Contains(all.Areas, a => a.Nw.X >= 700 && a.Nw.Z == 0);
        Assert.Contains(all.Areas, a => a.Nw.X >= 700 && a.Nw.Z == 144);

        // Without info_player_* entities the filter is skipped with a note, giving the same area
        // count as the unfiltered run.
        var noSpawns = Run.Nav(NavMaps.Room(spawns: false).Write(Path.Combine(dir, "nospawn.bsp")));
        Assert.Contains("no info_player_* spawns found; keeping all areas", noSpawns.Out);
        Assert.Equal(all.Areas.Count, NavReader.Read(Path.Combine(dir, "nospawn.nav")).Areas.Count);

        var noFloor = Run.Nav(NavMaps.NoFloor().Write(Path.Combine(dir, "nofloor.bsp")));
        // The two slabs are only 16 units apart, so there is no room to stand: the run exits 2 and
        // writes no .nav.
        Assert.Equal(2, noFloor.Code);
        Assert.Contains("No walkable areas found", noFloor.Err);
        Assert.False(File.Exists(Path.Combine(dir, "nofloor.nav")));
    }

    [Fact]
    public void EntityNumbersReadTheSameInEveryCulture()
    {
        var map = NavMaps.Room(spawns: false)
            .Entity("classname", "info_player_terrorist", "origin", "-256.5 0.5 1.5")
            .Entity("classname", "prop_physics", "model", "models/props/box.mdl", "origin", "300.5 -300.5 0.25", "angles", "0 45.5 0")
            .Write(Path.Combine(Run.TempDir(), "fractions.bsp"));
        // The culture is restored in finally, so later code on this thread parses numbers as
        // before.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // A decimal comma, and a dot that groups thousands.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var bsp = BspFile.Load(map);
            // Under de-DE the dot is a thousands separator, so this equality holds only if entity
            // keys parse with a dot as the decimal mark.
            Assert.Equal(new Vector3(-256.5f, 0.5f, 1.5f), bsp.GetEntityOrigins().Single(e => e.Classname == "info_player_terrorist").Origin);
            var prop = bsp.GetEntityProps().Single();
            Assert.Equal((new Vector3(300.5f, -300.5f, 0.25f), new Vector3(0, 45.5f, 0)), (prop.Origin, prop.Angles));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void RampPlatformAndDisplacementFloorsAreWalkable()
    {
        var dir = Run.TempDir();
        // The run keeps every area, so the checks below do not depend on spawn reachability.
        Assert.Equal(0, Run.Nav(NavMaps.Room().Write(Path.Combine(dir, "room.bsp")), "--no-seed-filter").Code);
        var nav = NavReader.Read(Path.Combine(dir, "room.nav"));
        var floor = nav.Areas.First(a => a.Se.X <= -100 && a.Nw.Z == 0);
        var platform = nav.Areas.Where(a => a.Nw.Z == 128 && a.Se.Z == 128 && a.Nw.X >= 128 && a.Se.X <= 384).ToList();
        Assert.NotEmpty(platform);
        // The platform is walked to from the floor's west brush, across the seam at x 0 and over the
        // ramp alone, with the ladders taken out.
        var walkOnly = new NavReader { Areas = nav.Areas.Select(a => a with { Ladders = [[], []] }).ToList() };
        Assert.Contains(platform[0].Id, walkOnly.ReachableFrom(floor.Id));
        // Some area over the ramp's x range 128..256 climbs more than 100 units from its
        // north-west to its south-east corner.
        Assert.Contains(nav.Areas, a => a.Se.Z > a.Nw.Z + 100 && a.Nw.X >= 128 && a.Se.X <= 256);

        // The displacement rises from 4 to 32 over y -448..-192 and carries its own areas.
        var onDisplacement = nav.Areas.Where(a => a.Nw.X >= -448 && a.Se.X <= -192 && a.Nw.Y >= -448 && a.Se.Y <= -192).ToList();
        Assert.NotEmpty(onDisplacement);
        Assert.Contains(onDisplacement, a => a.Se.Z > 20);
    }
}
