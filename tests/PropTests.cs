/*
 * Checks how props feed the nav mesh. With --game, their collision triangles cut the areas and go
 * into the JSON; without it, they are only counted. The mounting tests build game folders whose
 * VPKs arrive through cfg/mount.cfg and gameinfo.txt search paths. The hidden __phytest command
 * prints what one model resolves to.
 */
using System.Numerics;
using System.Text.Json;

namespace Lambda.Tests;

public class PropTests
{
    /// <summary>
    /// Map XY origins of the three props that resolve to collision: the VPHYSICS static prop, the
    /// BBOX static prop and the prop_physics.
    /// </summary>
    private static readonly Vector2[] PropOrigins = [new(-300, 100), new(0, 300), new(300, -300)];

    [Fact]
    public void SampleVpkIsWhatTheBuilderWrites()
    {
        var (dir, archive) = GameBuilder.SampleVpk();
        // Both VPK files the builder makes are passed to Run.Stub with their committed paths.
        Run.Stub("stubs/game/csgo/pak01_dir.vpk", dir);
        Run.Stub("stubs/game/csgo/pak01_000.vpk", archive);
    }

    [Fact]
    public void GamePropsBlockTheMesh()
    {
        var map = Run.SampleMapCopy();
        var result = Run.Nav(map, "--game", Path.Combine(Run.Root, "stubs/game"));

        Assert.Equal(0, result.Code);
        // Three props at 12 triangles each give 36. The fourth prop's model is absent, so it is
        // skipped with a warning.
        Assert.Contains("3 solid props -> 36 collision triangles (1 VPKs mounted)", result.Out);
        Assert.Contains("warning: 1 props skipped, collision not found: models/props/missing.mdl", result.Out);
        var nav = NavReader.Read(Path.ChangeExtension(map, ".nav"));
        foreach (var origin in PropOrigins)
        {
            // No area strictly contains a prop's origin, yet some area comes within 60 units of
            // it, so a prop cuts a hole without removing the floor around it.
            Assert.DoesNotContain(nav.Areas, a => a.Nw.X < origin.X && origin.X < a.Se.X && a.Nw.Y < origin.Y && origin.Y < a.Se.Y);
            Assert.Contains(nav.Areas, a => a.Nw.X < origin.X + 60 && origin.X - 60 < a.Se.X && a.Nw.Y < origin.Y + 60 && origin.Y - 60 < a.Se.Y);
        }

        var tris = NavReader.Json(Path.ChangeExtension(map, ".nav.json")).GetProperty("propTris").EnumerateArray().Select(v => v.GetSingle()).ToArray();
        // propTris is flat, nine floats per triangle: three corners of X, Y and Z.
        Assert.Equal(36 * 9, tris.Length);
        var points = tris.Chunk(3).Select(p => new Vector3(p[0], p[1], p[2])).ToList();
        // The BBOX prop at (0, 300) uses the .mdl hull (24 units out); the others the .phy box (20),
        // the static one turned 45 degrees about Z.
        Assert.Contains(new Vector3(24, 324, 48), points);
        // The prop_physics box at (300, -300) reaches 20 units out and 40 units up.
        Assert.Contains(new Vector3(320, -280, 40), points);
        // Turned 45 degrees, a box 20 units out has its corner on the Y axis at 20 × √2 ≈ 28.3
        // from its centre.
        Assert.Contains(points, p => MathF.Abs(p.X + 300) < 0.1f && MathF.Abs(p.Y - 100 - 28.3f) < 0.1f && p.Z == 40);
    }

    [Fact]
    public void WithoutGameThePropsAreIgnored()
    {
        var map = Run.SampleMapCopy();
        var result = Run.Nav(map);
        // Without --game nothing is looked up, so all four solid props are counted, the missing
        // model included.
        Assert.Contains("note: 4 solid props ignored; pass --game <dir> to include their collision", result.Out);
        var nav = NavReader.Read(Path.ChangeExtension(map, ".nav"));
        // Each prop origin lies inside or on the edge of some floor area at height 0.
        Assert.All(PropOrigins, o => Assert.Contains(nav.Areas, a => a.Nw.X <= o.X && o.X <= a.Se.X && a.Nw.Y <= o.Y && o.Y <= a.Se.Y && a.Nw.Z == 0));
        Assert.Equal(JsonValueKind.Null, NavReader.Json(Path.ChangeExtension(map, ".nav.json")).GetProperty("propTris").ValueKind);
    }

    [Fact]
    public void MountCfgMountsExternalContent()
    {
        // The game folder holds cfg/mount.cfg, which mounts a folder outside it with the VPK, and a
        // gameinfo.txt whose search path names a copy of that VPK under another name elsewhere.
        var root = Run.TempDir();
        var game = Run.MountedGame(root);
        var other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        File.Copy(Path.Combine(root, "external", "pak01_dir.vpk"), Path.Combine(other, "pak02_dir.vpk"));
        File.Copy(Path.Combine(root, "external", "pak01_000.vpk"), Path.Combine(other, "pak02_000.vpk"));
        File.WriteAllText(Path.Combine(game, "gameinfo.txt"), $"GameInfo\n{{\n\tFileSystem\n\t{{\n\t\tSearchPaths\n\t\t{{\n\t\t\tGame\t\"{other}/pak02.vpk\"\n\t\t}}\n\t}}\n}}\n");

        // One VPK comes through mount.cfg and one through the gameinfo.txt search path, so two are
        // mounted.
        Assert.StartsWith("2 VPKs mounted, 1 external mounts, 2 models indexed", Run.Nav("__phytest", game, "models/props/box.mdl").Out);
        Assert.Contains("3 solid props -> 36 collision triangles (2 VPKs mounted)", Run.Nav(Run.SampleMapCopy(), "--game", game).Out);
    }

    [Fact]
    public void PhyTestDumpsOneModel()
    {
        var game = Path.Combine(Run.Root, "stubs/game");
        var result = Run.Nav("__phytest", game, "models/props/box.mdl");
        Assert.Equal(0, result.Code);
        Assert.Contains("1 VPKs mounted, 0 external mounts, 2 models indexed", result.Out);
        Assert.Contains("index entries matching 'box': models/props/box.mdl, models/props/box.phy", result.Out);
        Assert.Contains("MDL hull box: (-24.0 -24.0 0.0) to (24.0 24.0 48.0)", result.Out);
        Assert.Contains("PHY: 1 solids, 12 triangles, bounds (-20.0 -20.0 0.0) to (20.0 20.0 40.0)", result.Out);
        // The dump of the first 96 bytes runs 16 to a row, as the 0010 offset shows, which makes
        // the six rows counted below.
        Assert.Contains("PHY file: 460 bytes; first 96:", result.Out);
        Assert.Contains("  0010: b8 01 00 00 56 50 48 59", result.Out);
        Assert.Equal(6, result.Out.Split('\n').Count(l => l.StartsWith("  00")));

        var missing = Run.Nav("__phytest", game, "models/props/missing");
        Assert.Contains("index entries matching 'missing': (none)", missing.Out);
        Assert.Contains("MDL: not found or no hull box", missing.Out);
        Assert.Contains("PHY: not found", missing.Out);

        // Without the model argument the command prints its usage to stderr and exits 1.
        var usage = Run.Nav("__phytest", game);
        Assert.Equal(1, usage.Code);
        Assert.Contains("usage: __phytest <gameDir> <models/x.mdl>", usage.Err);
    }
}
