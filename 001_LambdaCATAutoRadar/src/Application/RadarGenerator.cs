/*
 * Drives one radar build from a VMF map. It loads the map and its TarConfig, mounts the game's
 * Source filesystem, frames the camera on the brushes of the layout visgroup and renders through
 * OpenGlRadarRenderer. It then writes layer images, masks, overview text and material files under
 * addons/lambda_cartographer in the game folder. Run is the only public entry point, and its order
 * matters: the camera is configured before the scale and origin are logged, rendered or written.
 * The static writers share LayerMaterialName, so file names and the material paths written inside
 * those files agree.
 */
using System.Globalization;
using System.Text.Json;
using Lambda.CAT.AutoRadar.Configuration;
using Lambda.CAT.AutoRadar.Imaging;
using Lambda.CAT.AutoRadar.Rendering;
using Lambda.CAT.AutoRadar.Source;
using Lambda.CAT.AutoRadar.Vmf;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Application;

internal sealed class RadarGenerator
{
    /// <summary>
    /// Set once in the constructor and read only by Run.
    /// </summary>
    private readonly Options _options;

    public RadarGenerator(Options options)
    {
        _options = options;
    }

    public void Run()
    {
        // Relative paths resolve against the current working directory, and so does the map path.
        var gamePath = Path.GetFullPath(_options.GamePath);
        var vmfPath = ResolveMapPath(_options.MapFile);
        var mapName = Path.GetFileNameWithoutExtension(vmfPath);

        ConsoleLog.Banner();
        ConsoleLog.Step("Preparing radar job");
        ConsoleLog.Detail("Game path", gamePath);
        ConsoleLog.Detail("VMF path", vmfPath);
        ConsoleLog.Detail("Map name", mapName);
        ConsoleLog.Detail("Output", $"{_options.Width}x{_options.Height}");

        Console.WriteLine();
        ConsoleLog.Step("Loading VMF");

        var document = VmfDocument.Load(vmfPath);
        var config = TarConfig.From(document);

        ConsoleLog.Stat("solids", document.Solids.Count);
        ConsoleLog.Stat("entities", document.Entities.Count);

        Console.WriteLine();
        ConsoleLog.Step("Mounting Source filesystem");

        var fileSystem = new SourceFileSystem(gamePath);
        fileSystem.DebugInfo();

        // Only world solids in the visgroup named by the config count. An empty result stops the
        // run before any directory is created or any rendering starts.
        var layoutBrushes = document.GetWorldSolidsInVisgroup(config.LayoutVisgroup).ToList();
        if (layoutBrushes.Count == 0)
        {
            throw new InvalidOperationException($"No brushes found in visgroup '{config.LayoutVisgroup}'.");
        }

        // Called before RenderOrthoScale and ViewOrigin are read below, so the logged, rendered
        // and written values all come after camera setup.
        config.ConfigureCamera(document, layoutBrushes);

        ConsoleLog.Stat("layout brushes", layoutBrushes.Count);
        ConsoleLog.Stat("layers", config.Layers.Count);
        // Scale is the ortho scale divided by 1024, so 4096 gives 4. It is printed with at most
        // six decimals and a dot as separator whatever the machine culture.
        ConsoleLog.Stat("radar scale", (config.RenderOrthoScale / 1024f).ToString("0.######", CultureInfo.InvariantCulture));
        ConsoleLog.Detail("origin", $"{config.ViewOrigin.X:0.##}, {config.ViewOrigin.Y:0.##}");
        // The addon tree sits inside the game folder. Only the materials folder is created up
        // front; the resource folders are created only when something is written into them.
        var addonRoot = Path.Combine(gamePath, "addons", "lambda_cartographer");
        var materialsRoot = Path.Combine(addonRoot, "materials", "lambda", "radar");
        var resourcesRoot = Path.Combine(addonRoot, "resource", "overviews");
        var resourceFolder = Path.Combine(resourcesRoot, mapName + ".resources");

        Directory.CreateDirectory(materialsRoot);

        Console.WriteLine();
        ConsoleLog.Step($"Rendering {_options.Width}x{_options.Height}");

        // Disposed when Run returns, after all output files are written.
        using var renderer = new OpenGlRadarRenderer(_options.Width, _options.Height, document, config, fileSystem);
        RadarRenderOutput output = renderer.Render();

        // This switch is independent of OnlyMasks, so with OnlyMasks set and OutputMasks clear no
        // image is written at all.
        if (_options.OutputMasks)
        {
            Directory.CreateDirectory(resourceFolder);
            output.Playspace.WritePng(Path.Combine(resourceFolder, "playspace.png"));
            output.Objectives.WritePng(Path.Combine(resourceFolder, "buyzones_bombtargets.png"));
            output.Final.WritePng(Path.Combine(resourceFolder, "raw.png"));
        }

        if (!_options.OnlyMasks)
        {
            // Iterates the renderer's layer list, while the json writer below iterates
            // config.Layers.
            for (var i = 0; i < output.Layers.Count; i++)
            {
                // Layer 0 keeps the map's own names; layer i writes "{map}_layer{i}" in their place.
                var layerName = LayerMaterialName(mapName, i);
                if (config.WritePng)
                {
                    output.Layers[i].WritePng(Path.Combine(materialsRoot, layerName + "_radar.png"));
                }

                if (config.WriteDds)
                {
                    output.Layers[i].WriteDds(Path.Combine(materialsRoot, layerName + "_radar.dds"));
                }

                if (config.WriteVtf)
                {
                    // The vtf is always encoded as Dxt5, whatever the png and dds switches say.
                    VtfWriter.Write(Path.Combine(materialsRoot, layerName + ".vtf"), output.Layers[i], ImageFormat.Dxt5);
                }
            }

            if (config.WriteTxt)
            {
                Directory.CreateDirectory(resourcesRoot);
                WriteOverviewTxt(Path.Combine(resourcesRoot, mapName + ".txt"), mapName, config);
            }

            if (config.WriteJson)
            {
                WriteRadarJson(Path.Combine(materialsRoot, mapName + "_json.vmt"), Path.Combine(materialsRoot, mapName + ".vmt"), mapName, config);
            }
        }

        // Runs whatever the switches are, and it only touches gamePath/resource/overviews, never
        // the addon folder.
        RemoveLegacyEmptyResourcesDirectory(gamePath, mapName);

        Console.WriteLine();
        ConsoleLog.Success("Radar generation complete");
        ConsoleLog.Detail("Addon dir", addonRoot);
        ConsoleLog.Detail("Materials", materialsRoot);
    }

    private static string ResolveMapPath(string value)
    {
        var path = value;
        // Appends .vmf only when the value has no extension: de_x becomes de_x.vmf, while map.txt
        // is kept as given.
        if (!Path.HasExtension(path))
        {
            path += ".vmf";
        }

        return Path.GetFullPath(path);
    }

    private static void RemoveLegacyEmptyResourcesDirectory(string gamePath, string mapName)
    {
        var legacyResourceFolder = Path.Combine(gamePath, "resource", "overviews", mapName + ".resources");
        // Deletes the folder only when it exists and holds no files or subfolders, so the
        // non-recursive Directory.Delete has nothing inside to remove.
        if (Directory.Exists(legacyResourceFolder) &&
            !Directory.EnumerateFileSystemEntries(legacyResourceFolder).Any())
        {
            Directory.Delete(legacyResourceFolder);
        }
    }

    private static void WriteOverviewTxt(string path, string mapName, TarConfig config)
    {
        // Builds a quoted block keyed by map name with the layer-0 material. pos_x, pos_y and
        // scale use the invariant culture with up to six decimals, while rotate and zoom are
        // fixed.
        var text = "// Lambda.CAT.AutoRadar " + ProgramVersion.Value + Environment.NewLine +
                   "\"" + mapName + "\"" + Environment.NewLine +
                   "{" + Environment.NewLine +
                   "\t\"material\"\t\"lambda/radar/" + mapName + "\"" + Environment.NewLine +
                   "\t\"pos_x\"\t\"" + config.ViewOrigin.X.ToString("0.######", CultureInfo.InvariantCulture) + "\"" + Environment.NewLine +
                   "\t\"pos_y\"\t\"" + config.ViewOrigin.Y.ToString("0.######", CultureInfo.InvariantCulture) + "\"" + Environment.NewLine +
                   "\t\"scale\"\t\"" + (config.RenderOrthoScale / 1024f).ToString("0.######", CultureInfo.InvariantCulture) + "\"" + Environment.NewLine +
                   "\t\"rotate\"\t\"0\"" + Environment.NewLine +
                   "\t\"zoom\"\t\"1.0\"" + Environment.NewLine +
                   "}" + Environment.NewLine;

        File.WriteAllText(path, text);
    }

    private static void WriteRadarJson(string jsonPath, string vmtPath, string mapName, TarConfig config)
    {
        // Adds one entry per config layer: index 0 is keyed default and the others layerN. For
        // example, two layers give default with lambda/radar/de_x and layer1 with
        // lambda/radar/de_x_layer1, each carrying its altitude range.
        var layerText = string.Join("," + Environment.NewLine,
            config.Layers.Select((l, i) =>
                $"\t\t\"{(i == 0 ? "default" : $"layer{i}")}\": {{ \"Material\": \"lambda/radar/{LayerMaterialName(mapName, i)}\", \"AltitudeMax\": {l.Max.ToString(CultureInfo.InvariantCulture)}, \"AltitudeMin\": {l.Min.ToString(CultureInfo.InvariantCulture)} }}"));

        // Numbers here use the invariant default format, not the six-decimal pattern of the txt
        // file, so the two files can show different digits for the same value. HasLayers is true
        // only with more than one layer.
        var json = "{" + Environment.NewLine +
                   "\t\"Material\": \"lambda/radar/" + mapName + "\"," + Environment.NewLine +
                   "\t\"Scale\": " + (config.RenderOrthoScale / 1024f).ToString(CultureInfo.InvariantCulture) + "," + Environment.NewLine +
                   "\t\"Position\": { \"x\": " + config.ViewOrigin.X.ToString(CultureInfo.InvariantCulture) + ", \"y\": " + config.ViewOrigin.Y.ToString(CultureInfo.InvariantCulture) + " }," + Environment.NewLine +
                   "\t\"HasLayers\": " + (config.Layers.Count > 1 ? "true" : "false") + "," + Environment.NewLine +
                   $"\t\"Layers\": {{{Environment.NewLine}{layerText}{Environment.NewLine}\t}},{Environment.NewLine}" +
                   "\t\"StaticItems\": []" + Environment.NewLine +
                   "}" + Environment.NewLine;

        File.WriteAllText(jsonPath, json);
        // Writing the json file also always writes every layer's material, the plain map material
        // first, so the json and the materials it names come from the same config switch.
        WriteOverviewVmt(vmtPath, mapName);
        // Starts at 1 because layer 0's material was just written under the plain map name.
        for (var i = 1; i < config.Layers.Count; i++)
        {
            WriteOverviewVmt(Path.Combine(Path.GetDirectoryName(vmtPath)!, LayerMaterialName(mapName, i) + ".vmt"), LayerMaterialName(mapName, i));
        }
    }

    private static string LayerMaterialName(string mapName, int layer) => layer == 0 ? mapName : $"{mapName}_layer{layer}";

    private static void WriteOverviewVmt(string path, string mapName)
    {
        // For extra layers the mapName argument is the layer material name, so each vmt points at
        // its own texture.
        var text = "\"UnlitGeneric\"" + Environment.NewLine +
                   "{" + Environment.NewLine +
                   "\t\"$basetexture\" \"lambda/radar/" + mapName + "\"" + Environment.NewLine +
                   "\t\"$translucent\" \"1\"" + Environment.NewLine +
                   "\t\"$vertexcolor\" \"1\"" + Environment.NewLine +
                   "\t\"$vertexalpha\" \"1\"" + Environment.NewLine +
                   "}" + Environment.NewLine;

        File.WriteAllText(path, text);
    }
}
