/*
 * Runs the radar renderer on maps from RadarMaps through the Radar and RadarIn helpers of
 * RadarTests. It checks the files each output mode writes, the DDS and overview text against the
 * PNG, and the mask images. It also checks how config keys, layers, height markers, sampling
 * modes, props and textures change the pixels. Pixels are read from decoded PNGs with Pixel; at
 * 128 × 128 each pixel covers 10 map units, and expected spots are worked out from that. Renders
 * of the feature map are cached under a key string, so that repeated theory cases share one run.
 */
using System.Text.Json;
using Lambda.CAT.AutoRadar.Models;
using Lambda.CAT.AutoRadar.Rendering;
using StbImageSharp;
using static Lambda.Tests.RadarTests;

namespace Lambda.Tests;

public class RadarJobTests
{
    /// <summary>
    /// Every file a run may write for de_test. Each output-mode case expects an exact subset of
    /// these.
    /// </summary>
    private static readonly string[] Outputs = ["de_test_radar.png", "de_test_radar.dds", "de_test.vtf", "de_test.png", "overview", "de_test_json.vmt", "de_test.vmt"];

    /// <summary>
    /// "overview" names the text file under the addon's resource folder. Any other name is a file
    /// in the folder Materials gives.
    /// </summary>
    private static string File_(string game, string name) => name == "overview"
        ? Path.Combine(game, "addons/lambda_cartographer/resource/overviews/de_test.txt")
        : Materials(game, name);

    [Theory]
    [InlineData("0", "de_test.vtf", "de_test.png", "de_test_radar.dds", "de_test_json.vmt", "de_test.vmt")]
    [InlineData("1", "de_test_radar.dds", "overview")]
    [InlineData("2", "de_test_radar.dds", "overview", "de_test_radar.png")]
    [InlineData("3", "overview", "de_test_radar.png")]
    [InlineData("4", "de_test_radar.dds")]
    [InlineData("5", "de_test_radar.png")]
    public void OutputModeWritesItsFiles(string mode, params string[] expected)
    {
        var (code, _, _, game) = Radar(RadarMaps.Layout().Entity("classname", "tar_config", "outputMode", mode));
        Assert.Equal(0, code);
        // Both sides are sorted, so only which files exist matters. For example, mode 4 must write
        // de_test_radar.dds and none of the others.
        Assert.Equal(expected.Order(), Outputs.Where(o => File.Exists(File_(game, o))).Order());
    }

    [Fact]
    public void DdsAndOverviewMatchTheRadar()
    {
        var (_, _, _, game) = Radar(RadarMaps.Layout().Entity("classname", "tar_config", "outputMode", "2"));
        var png = Png(Materials(game, "de_test_radar.png"));
        var dds = File.ReadAllBytes(Materials(game, "de_test_radar.dds"));
        Assert.Equal("DDS "u8.ToArray(), dds[..4]);
        // The 32-bit value at offset 12, the header's height field, is 128.
        Assert.Equal(128, BitConverter.ToInt32(dds, 12));
        // Pixel data starts after the 4-byte magic and the 124-byte header. Each pixel is stored
        // blue, green, red, alpha and is reordered to RGBA to match the PNG.
        var pixels = dds[128..].Chunk(4).SelectMany(p => new[] { p[2], p[1], p[0], p[3] }).ToArray();
        Assert.Equal(png.Data, pixels);
        // The layout spans -512..512 each way, plus a 128-unit margin: 1280 units from (-640, 640).
        var text = File.ReadAllText(File_(game, "overview"));
        Assert.Contains("\"pos_x\"\t\"-640\"", text);
        Assert.Contains("\"pos_y\"\t\"640\"", text);
        // 1280 units over a 1024-pixel radar give a scale of 1.25.
        Assert.Contains("\"scale\"\t\"1.25\"", text);
    }

    [Fact]
    public void MasksAndOnlyMasks()
    {
        // -k writes mask images into the resources folder beside the overview file.
        var (code, _, _, game) = Radar(RadarMaps.Features(), "-k");
        Assert.Equal(0, code);
        var folder = Path.Combine(game, "addons/lambda_cartographer/resource/overviews/de_test.resources");
        var playspace = Png(Path.Combine(folder, "playspace.png"));
        // (49, 59) is map point (-145, 45), white in the playspace mask.
        Assert.Equal([255, 255, 255, 255], Pixel(playspace, 49, 59));
        Assert.Equal(0, Pixel(playspace, 29, 79)[3]);   // the tar_mask hole
        Assert.Equal(0, Pixel(playspace, 4, 64)[3]);    // outside the layout
        var objectives = Png(Path.Combine(folder, "buyzones_bombtargets.png"));
        Assert.Equal(255, Pixel(objectives, 49, 39)[3]); // bomb target
        Assert.Equal(255, Pixel(objectives, 49, 59)[3]); // hostage rescue
        Assert.Equal(0, Pixel(objectives, 29, 39)[3]);   // buyzone
        Assert.Equal(0, Pixel(objectives, 90, 90)[3]);
        // raw.png among the masks equals the normal de_test.png.
        Assert.Equal(Png(Materials(game, "de_test.png")).Data, Png(Path.Combine(folder, "raw.png")).Data);

        // With -o added, only the masks are written: raw.png exists, and the materials folder
        // holds no files.
        var only = Radar(RadarMaps.Features(), "-k", "-o");
        Assert.True(File.Exists(Path.Combine(only.Game, "addons/lambda_cartographer/resource/overviews/de_test.resources/raw.png")));
        Assert.Empty(Directory.GetFiles(Materials(only.Game, "")));
    }

    [Fact]
    public void EmptyLegacyResourcesFolderIsRemoved()
    {
        var root = Run.TempDir();
        var game = Path.Combine(root, "game");
        var legacy = Directory.CreateDirectory(Path.Combine(game, "resource/overviews/de_test.resources")).FullName;
        RadarIn(game, RadarMaps.Layout());
        // An empty legacy resource/overviews/de_test.resources folder is deleted by the run. Once
        // it holds a file, it is left in place.
        Assert.False(Directory.Exists(legacy));

        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "keep.txt"), "");
        RadarIn(game, RadarMaps.Layout());
        Assert.True(File.Exists(Path.Combine(legacy, "keep.txt")));
    }

    /// <summary>
    /// Shared by every test in the class and keyed by the caller's string, so a key must always
    /// stand for one map.
    /// </summary>
    private static readonly Dictionary<string, ImageResult> Renders = [];

    /// <summary>The radar of the feature map with these tar_config keys, rendered once.</summary>
    private static ImageResult Render(VmfBuilder map, string key)
    {
        // The lock guards only the dictionary. The render runs outside it, so two callers with one
        // key may both render, and the later store wins.
        lock (Renders)
            if (Renders.TryGetValue(key, out var image))
                return image;
        var (code, output, error, game) = Radar(map);
        // On failure, the run's output becomes the assertion message.
        Assert.True(code == 0, output + error);
        var result = Png(Materials(game, "de_test.png"));
        lock (Renders)
            Renders[key] = result;
        return result;
    }

    /// <summary>Pixel (x, y) at 128 x 128 shows map point (10x - 635, 635 - 10y).</summary>
    [Theory]
    [InlineData("", "zColCover|255 0 0 255", 29, 99)]
    [InlineData("", "zColCover2|255 0 0 255", 49, 99)]
    [InlineData("", "zColObjective|0 0 255 255", 49, 39)]
    [InlineData("", "zColBuyzone|0 0 255 255", 29, 39)]
    [InlineData("", "ObjectiveUseStripes|1", 49, 39)]
    [InlineData("", "enableOutline|1", 11, 64)]
    [InlineData("enableOutline|1", "enableOutline|1|zColOutline|255 0 0 255", 11, 64)]
    [InlineData("enableOutline|1", "enableOutline|1|outlineWidth|6", 8, 64)]
    [InlineData("", "enableAO|0", 94, 66)]
    [InlineData("", "zColAO|255 0 0 255", 94, 66)]
    [InlineData("", "aoSize|4000", 94, 76)]
    [InlineData("", "vgroup_cover|none", 29, 99)]
    [InlineData("", "vgroup_overlap|none", 49, 99)]
    [InlineData("", "vgroup_negative|none", 29, 79)]
    public void SettingChangesThePicture(string baseline, string changed, int x, int y)
    {
        // RemoveEmptyEntries turns the empty baseline into no keys, so the baseline is then the
        // default picture.
        var before = Render(RadarMaps.Features(baseline.Split('|', StringSplitOptions.RemoveEmptyEntries)), baseline);
        var after = Render(RadarMaps.Features(changed.Split('|')), changed);
        // Somewhere in the 5 x 5 pixels around (x, y) the two differ.
        Assert.Contains(Enumerable.Range(-2, 5).SelectMany(dy => Enumerable.Range(-2, 5).Select(dx => (dx, dy))),
            d => !Pixel(before, x + d.dx, y + d.dy).SequenceEqual(Pixel(after, x + d.dx, y + d.dy)));
        // Far from every feature, in the open floor, nothing changes but what AO and the outline reach.
        if (!changed.Contains("AO") && !changed.Contains("ao"))
            Assert.Equal(Pixel(before, 70, 110), Pixel(after, 70, 110));
    }

    [Fact]
    public void FeaturesAndLayoutVisgroupShowInThePicture()
    {
        // (70, 110) is map point (65, -465), on open floor away from every feature.
        var image = Render(RadarMaps.Features(), "");
        var floor = Pixel(image, 70, 110);
        foreach (var (x, y) in new[] { (29, 99), (49, 99), (49, 39), (29, 39), (49, 59) })
            Assert.NotEqual(floor, Pixel(image, x, y));
        // Named as the layout visgroup, "tar_cover" holds only the crate, so only it is framed.
        var (_, _, _, game) = Radar(RadarMaps.Features("vgroup_layout", "tar_cover"));
        // Framing only the crate narrows the view to a scale of 0.35. The text is lowercased and
        // tabs become spaces before the search.
        Assert.Contains("\"scale\": 0.35", File.ReadAllText(Materials(game, "de_test_json.vmt")).ToLowerInvariant().Replace("\t", " "));
    }

    [Fact]
    public void EachLayerShowsItsFloorAndDimsTheOther()
    {
        var (code, _, _, game) = Radar(RadarMaps.Layers());
        Assert.Equal(0, code);
        // The JSON material splits the layers at height 128 and gives layer1 its own material
        // path.
        var json = JsonDocument.Parse(File.ReadAllText(Materials(game, "de_test_json.vmt"))).RootElement;
        Assert.True(json.GetProperty("HasLayers").GetBoolean());
        var layers = json.GetProperty("Layers");
        Assert.Equal(["default", "layer1"], layers.EnumerateObject().Select(l => l.Name));
        Assert.Equal((128, -10000), (layers.GetProperty("default").GetProperty("AltitudeMax").GetInt32(), layers.GetProperty("default").GetProperty("AltitudeMin").GetInt32()));
        Assert.Equal((10000, 128), (layers.GetProperty("layer1").GetProperty("AltitudeMax").GetInt32(), layers.GetProperty("layer1").GetProperty("AltitudeMin").GetInt32()));
        Assert.Equal("lambda/radar/de_test_layer1", layers.GetProperty("layer1").GetProperty("Material").GetString());

        // Without the divider both floors show at full colour. With it, each layer's radar shows its
        // own floor as that does and dims the other: layer 0 the lower (west), layer 1 the upper.
        var lower = Png(Materials(game, "de_test.png"));
        var upper = Png(Materials(game, "de_test_layer1.png"));
        // Two plain layout floors, the upper one at 240..256, with no divider: the full-colour
        // reference.
        var single = Png(Materials(Radar(new VmfBuilder().Box(-512, -512, -16, 0, 512, 0, "tar_layout").Box(0, -512, 240, 512, 512, 256, "tar_layout")).Game, "de_test.png"));
        // (40, 64) is map point (-235, -5) on the lower west floor, and (90, 64) is (265, -5) on
        // the upper east floor. The dimmed floor is still drawn opaque.
        Assert.Equal((255, 255), (Pixel(lower, 90, 64)[3], Pixel(upper, 40, 64)[3]));
        Assert.Equal(Pixel(single, 40, 64), Pixel(lower, 40, 64));
        // The dimmed floor loses more than 10 in red against the reference.
        Assert.True(Pixel(lower, 90, 64)[0] < Pixel(single, 90, 64)[0] - 10);
        Assert.Equal(Pixel(single, 90, 64), Pixel(upper, 90, 64));
        Assert.True(Pixel(upper, 40, 64)[0] < Pixel(single, 40, 64)[0] - 10);
        Assert.All(["de_test_layer1.vtf", "de_test_layer1_radar.dds"], f => Assert.True(File.Exists(Materials(game, f))));
        Assert.Contains("\"$basetexture\" \"lambda/radar/de_test_layer1\"", File.ReadAllText(Materials(game, "de_test_layer1.vmt")));
    }

    [Fact]
    public void HeightMarkersClampTheGradient()
    {
        // (40, 90) is map point (-235, -265) on the floor. A tar_max at 64 lowers the top of the
        // gradient, so the floor's red rises; a tar_min at 64 lifts the bottom above the floor, so
        // its red falls.
        var floor = Pixel(Render(RadarMaps.Layout(), "layout"), 40, 90)[0];
        var lowered = Pixel(Png(Materials(Radar(RadarMaps.Layout().Entity("classname", "tar_max", "origin", "0 0 64")).Game, "de_test.png")), 40, 90)[0];
        var raised = Pixel(Png(Materials(Radar(RadarMaps.Layout().Entity("classname", "tar_min", "origin", "0 0 64")).Game, "de_test.png")), 40, 90)[0];
        Assert.True(lowered > floor + 5, $"{lowered} vs {floor}");
        Assert.True(raised < floor, $"{raised} vs {floor}");
    }

    [Theory]
    [InlineData("0", 64)]
    [InlineData("1", 64)]
    [InlineData("2", 1024)] // 16 samples a pixel still fit the GL limits at the default size
    [InlineData("3", 64)]
    public void EverySamplingShowsTheWholeMap(string ssaam, int size)
    {
        // Pixel positions below sit on a 64 grid scaled by s = size / 64. For example, 47 × 16 =
        // 752 at size 1024.
        var (code, _, _, game) = Radar(RadarMaps.Layout().Entity("classname", "tar_config", "ssaam", ssaam), "-w", $"{size}", "-h", $"{size}");
        Assert.Equal(0, code);
        var image = Png(Materials(game, "de_test.png"));
        var s = size / 64;
        Assert.Equal((size, size), (image.Width, image.Height));
        Assert.True(Pixel(image, 47 * s, 17 * s)[0] > 200);     // the raised block, north-east
        Assert.InRange(Pixel(image, 20 * s, 45 * s)[0], 30, 90); // the floor, south-west
        Assert.Equal(0, Pixel(image, 1 * s, 1 * s)[3]);         // the margin
        Assert.Equal(0, Pixel(image, 62 * s, 62 * s)[3]);
    }

    [Fact]
    public void PropsAreDrawnFromTheMountedVpk()
    {
        // The VPK is outside the game folder, mounted through cfg/mount.cfg.
        var game = Run.MountedGame(Run.TempDir());

        // The 40-unit box, scaled to 80 and turned 45 degrees: a diamond reaching 56 units along the axes.
        var map = RadarMaps.Layout()
            .Entity("classname", "prop_static", "model", "models/props/box.mdl", "origin", "-300 -300 0", "angles", "0 45 0", "uniformscale", "2", "visgroup", "tar_layout")
            .Entity("classname", "prop_dynamic", "model", "models/props/nowhere.mdl", "origin", "300 -300 0");
        // The prop_static's model loads from the mounted VPK. The prop_dynamic's model exists
        // nowhere, so it is listed as missing.
        var (code, output, _, _) = RadarIn(game, map);
        Assert.Equal(0, code);
        Assert.Contains("VPK archives: 1", output);
        Assert.Contains("models referenced: 2", output);
        Assert.Contains("models loaded: 1", output);
        Assert.Contains("models missing: 1", output);
        Assert.Contains("missing      : models/props/nowhere.mdl", output);

        var image = Png(Materials(game, "de_test.png"));
        var floor = Pixel(image, 70, 110)[0];
        // About the prop at (-300, -300), an offset of (45, -5) falls inside the diamond (45 + 5 <
        // 56) but beyond a 40-unit unturned half-width. An offset of (35, 35) falls inside the
        // unturned box but not the diamond (35 + 35 = 70 > 56).
        Assert.True(Pixel(image, 38, 94)[0] > floor + 20);   // (-255, -305): in the diamond only
        Assert.True(Pixel(image, 34, 94)[0] > floor + 20);   // (-295, -305): the middle
        Assert.InRange(Pixel(image, 37, 90)[0], floor - 15, floor);   // (-265, -265): in the unturned box only
    }

    [Fact]
    public void ModelVerticesRunOnAcrossBodyParts()
    {
        // The box's faces split over two body parts index the same 24 vertices as in one part.
        var whole = VtxFile.ReadVertexSequence(new MemoryStream(GameBuilder.Vtx()));
        // 24 vertices are indexed 0 to 23.
        Assert.Equal(23, whole.Max());
        // Across two body parts the indices run on instead of restarting, giving the same
        // sequence.
        Assert.Equal(whole, VtxFile.ReadVertexSequence(new MemoryStream(GameBuilder.Vtx(2))));
    }

    [Fact]
    public void TexturesComeFromTheGameSearchPaths()
    {
        var root = Run.TempDir();
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        var textures = Directory.CreateDirectory(Path.Combine(root, "game", "extra", "textures", "gradients")).Parent!.FullName;
        // |gameinfo_path|extra adds the extra folder beside gameinfo.txt, where the textures are
        // written. Together with the game folder, that makes two search paths.
        File.WriteAllText(Path.Combine(game, "gameinfo.txt"), "\"GameInfo\"\n{\n\tFileSystem\n\t{\n\t\tSearchPaths\n\t\t{\n\t\t\tGame\t|gameinfo_path|extra\n\t\t}\n\t}\n}\n");
        new RadarImage(1, 1, [255, 0, 0, 255]).WritePng(Path.Combine(textures, "red.png"));
        File.Copy(Path.Combine(Run.Root, "stubs/game/csgo/pak01_dir.vpk"), Path.Combine(game, "pak01_dir.vpk"));
        // colorScheme 1 selects gradientmap_1, a two-pixel blue ramp.
        new RadarImage(2, 1, [0, 0, 255, 255, 0, 0, 255, 255]).WritePng(Path.Combine(textures, "gradients", "gradientmap_1.png"));

        var (code, output, _, _) = RadarIn(game, RadarMaps.Layout().Entity("classname", "tar_config", "background", "red.png", "colorScheme", "1"));
        Assert.Equal(0, code);
        Assert.Contains("search paths: 2", output);
        Assert.Contains("VPK archives: 1", output);
        var image = Png(Materials(game, "de_test.png"));
        Assert.Equal([255, 0, 0, 255], Pixel(image, 4, 4));
        // The floor takes its colour from the blue gradient: no red or green, and blue above 150.
        Assert.Equal([0, 0], Pixel(image, 40, 90)[..2]);
        Assert.True(Pixel(image, 40, 90)[2] > 150);

        // No gradientmap_9 exists on any search path, so the run exits 1 and names the texture
        // path it looked for.
        var missing = RadarIn(game, RadarMaps.Layout().Entity("classname", "tar_config", "colorScheme", "9"));
        Assert.Equal(1, missing.Code);
        Assert.Contains("Texture 'textures/gradients/gradientmap_9.png' was found neither", missing.Out + missing.Err);
    }
}
