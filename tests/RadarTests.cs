/*
 * Runs the AutoRadar program as a separate process on maps built in code, then checks its exit
 * code, console text and written files. Radar makes a fresh game folder and hands it to RadarIn,
 * which writes the map beside that folder and passes the map, the folder and a 128 x 128 size
 * ahead of any extra arguments. Materials, Png and Pixel then find the outputs and read single
 * pixels back as RGBA bytes.
 */
using StbImageSharp;

namespace Lambda.Tests;

public class RadarTests
{
    public const string SampleVmf = "stubs/game/sdk_content/maps/de_sample.vmf";

    [Fact]
    public void SampleVmfIsWhatTheBuilderWrites()
        => Run.Stub(SampleVmf, System.Text.Encoding.UTF8.GetBytes(RadarMaps.Sample().Build("Stand-in Hammer map for AutoRadar, written by tests/VmfBuilder.cs (RadarMaps.Sample)")));

    /// <summary>Runs AutoRadar on the map in a fresh game folder, at 128 x 128 unless the arguments say otherwise.</summary>
    public static (int Code, string Out, string Err, string Game) Radar(VmfBuilder map, params string[] args)
        => RadarIn(Directory.CreateDirectory(Path.Combine(Run.TempDir(), "game")).FullName, map, args);

    /// <summary>Runs AutoRadar on the map, written beside the given game folder.</summary>
    public static (int Code, string Out, string Err, string Game) RadarIn(string game, VmfBuilder map, params string[] args)
    {
        // The map goes into the folder that holds the game folder, so for Radar it sits in the
        // fresh temp folder next to "game".
        var vmf = map.Write(Path.Combine(Path.GetDirectoryName(game)!, "de_test.vmf"));
        // Extra arguments come after the defaults.
        var (code, output, error) = Run.Program("Lambda.CAT.AutoRadar", ["-m", vmf, "-g", game, "-w", "128", "-h", "128", .. args]);
        return (code, output, error, game);
    }

    public static string Materials(string game, string file) => Path.Combine(game, "addons/lambda_cartographer/materials/lambda/radar", file);

    /// <summary>
    /// Decoding is forced to RGBA, so every pixel is 4 bytes; Pixel and the VTF comparison rely on
    /// that.
    /// </summary>
    public static ImageResult Png(string path) => ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);

    /// <summary>The RGBA of the pixel at (x, y), rows from the top.</summary>
    public static byte[] Pixel(ImageResult image, int x, int y) => image.Data[((y * image.Width + x) * 4)..((y * image.Width + x) * 4 + 4)];

    [Fact]
    public void VersionShowsTheBannerOnly()
    {
        var result = Run.Program("Lambda.CAT.AutoRadar", "--version");
        Assert.Equal(0, result.Code);
        Assert.Contains("Radar Generator 1.1.0", result.Out);
        Assert.DoesNotContain("Preparing", result.Out);
    }

    [Theory]
    [InlineData("Missing required -m/--mapfile argument.", "-g", "game")]
    [InlineData("Missing required -g/--game argument.", "-m", "map.vmf")]
    [InlineData("Unknown argument '--bogus'.", "--bogus")]
    [InlineData("-w must be a whole number from 1 to 16384, not 'wide'.", "-w", "wide")]
    [InlineData("Could not find file", "-m", "missing.vmf", "-g", ".")]
    public void FailuresExitOneWithTheReason(string reason, params string[] args)
    {
        var result = Run.Program("Lambda.CAT.AutoRadar", args);
        Assert.Equal(1, result.Code);
        Assert.Contains("AutoRadar failed", result.Err);
        // Whether the reason appears on stdout or stderr is left open, but the failure banner must
        // be on stderr.
        Assert.Contains(reason, result.Out + result.Err);
    }

    [Fact]
    public void LayoutRendersFloorsColouredByHeight()
    {
        var (code, output, _, game) = Radar(RadarMaps.Layout());

        Assert.Equal(0, code);
        // The run still exits 0 and writes a .vtf even though this message is printed.
        Assert.Contains("VTFLib write failed", output);
        var vtf = File.ReadAllBytes(Materials(game, "de_test.vtf"));
        Assert.Equal("VTF\0"u8.ToArray(), vtf[..4]);
        // An 80-byte header plus 128 x 128 x 4 = 65,536 bytes of RGBA gives 65,616 bytes.
        Assert.Equal(80 + 128 * 128 * 4, vtf.Length);
        Assert.Contains("\"$basetexture\" \"lambda/radar/de_test\"", File.ReadAllText(Materials(game, "de_test.vmt")));
        Assert.Contains("\"HasLayers\": false", File.ReadAllText(Materials(game, "de_test_json.vmt")));

        // The layout spans 1024 units of a 1280-unit view: the floor (z 0) is dark, the raised block
        // in the north-east quarter (z 128) light, and the margin outside the layout empty.
        var image = Png(Materials(game, "de_test.png"));
        Assert.Equal(128, image.Width);
        // At 1280 / 128 = 10 units a pixel, (40, 90) falls in the lower-left floor, (90, 40) in
        // the upper-right block, and (4, 4) in the margin.
        var floor = Pixel(image, 40, 90);
        var block = Pixel(image, 90, 40);
        Assert.Equal(255, floor[3]);
        Assert.Equal(255, block[3]);
        Assert.True(block[0] > floor[0] + 100, $"block {block[0]} vs floor {floor[0]}");
        Assert.Equal(0, Pixel(image, 4, 4)[3]);
        // The VTF body must hold exactly the PNG's pixel bytes, in the same order.
        Assert.Equal(vtf[80..], image.Data);
    }

    [Fact]
    public void EmptyLayoutVisgroupFails()
    {
        // The only brush is in visgroup "other", so tar_layout is empty.
        var result = Radar(new VmfBuilder().Box(0, 0, 0, 64, 64, 64, "other"));
        Assert.Equal(1, result.Code);
        Assert.Contains("No brushes found in visgroup 'tar_layout'.", result.Out + result.Err);
    }
}
