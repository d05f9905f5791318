/*
 * Holds the radar generation settings, and the camera and layer layout worked out from a map
 * document. From reads the settings once from the map's tar_config entity and falls back to
 * built-in defaults. ConfigureCamera must then be called with the layout solids to fill MapBounds,
 * RenderOrthoScale, ViewOrigin and Layers. Framing uses Bounds3's frame, where Y is height.
 */
using System.Globalization;
using Lambda.CAT.AutoRadar.Geometry;
using Lambda.CAT.AutoRadar.Vmf;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Configuration;

internal sealed class TarConfig
{
    public bool Outline { get; private init; }
    public bool ObjectiveStripes { get; private init; }
    public SamplingMode Sampling { get; private init; }
    public bool WriteTxt { get; private init; }
    public bool WritePng { get; private init; }
    public bool WriteDds { get; private init; }
    public string LayoutVisgroup { get; private init; } = "tar_layout";
    public string MaskVisgroup { get; private init; } = "tar_mask";
    public string CoverVisgroup { get; private init; } = "tar_cover";
    public string OverlapVisgroup { get; private init; } = "tar_overlap";
    public string GradientTexture { get; private init; } = "textures/gradients/gradientmap_0.png";
    public string BackgroundTexture { get; private init; } = "textures/grid.png";
    public Rgba Cover { get; private init; } = new(179, 179, 179, 255);
    public Rgba Cover2 { get; private init; } = new(85, 85, 85, 170);
    public Rgba Overlap { get; private init; } = new(255, 245, 160, 210);
    public Rgba Objective { get; private init; } = new(196, 75, 44, 255);
    public Rgba Buyzone { get; private init; } = new(46, 211, 57, 170);
    public Rgba OutlineColor { get; private init; } = new(204, 204, 204, 153);
    public Rgba AoColor { get; private init; } = new(0, 0, 0, 255);
    public int OutlineWidth { get; private init; } = 2;
    public bool AmbientOcclusion { get; private init; } = true;
    public float AoScale { get; private init; } = 1000f;
    public bool WriteVtf { get; private init; } = true;
    public bool WriteJson { get; private init; } = true;
    public float RenderOrthoScale { get; private set; } = 1024f;
    public Vector2 ViewOrigin { get; private set; }
    public Bounds3 MapBounds { get; private set; } = new();
    public List<RadarLayer> Layers { get; } = [];

    public static TarConfig From(VmfDocument vmf)
    {
        var entity = vmf.FindEntity("tar_config");
        if (entity is null)
        {
            // With no tar_config entity the property initialisers apply unchanged: VTF output,
            // JSON output and ambient occlusion are on, and the other outputs are off.
            return new TarConfig();
        }

        // outputMode picks the outputs: 0 gives VTF, DDS and JSON; 1 gives DDS and TXT; 2 gives
        // DDS, TXT and PNG; 3 gives TXT and PNG; 4 gives DDS only; 5 gives PNG only; any other
        // value turns all five off.
        var outputMode = Get(entity, "outputMode", "0");
        // A missing key takes its default string, and a non-numeric outlineWidth or aoSize falls
        // back to 2 or 1000. A malformed colour string makes ParseColor throw, so From fails.
        return new TarConfig
        {
            LayoutVisgroup = Get(entity, "vgroup_layout", "tar_layout"),
            MaskVisgroup = Get(entity, "vgroup_negative", "tar_mask"),
            CoverVisgroup = Get(entity, "vgroup_cover", "tar_cover"),
            OverlapVisgroup = Get(entity, "vgroup_overlap", "tar_overlap"),
            GradientTexture = GradientPath(Get(entity, "colorScheme", "0")),
            BackgroundTexture = "textures/" + Get(entity, "background", "grid.png"),
            Cover = ParseColor(Get(entity, "zColCover", "179 179 179 255")),
            Cover2 = ParseColor(Get(entity, "zColCover2", "85 85 85 170")),
            Objective = ParseColor(Get(entity, "zColObjective", "235 90 75 210")),
            Buyzone = ParseColor(Get(entity, "zColBuyzone", "46 211 57 170")),
            OutlineColor = ParseColor(Get(entity, "zColOutline", "204 204 204 153")),
            AoColor = ParseColor(Get(entity, "zColAO", "0 0 0 255")),
            Outline = Get(entity, "enableOutline", "0") == "1",
            ObjectiveStripes = Get(entity, "ObjectiveUseStripes", "0") == "1",
            OutlineWidth = int.TryParse(Get(entity, "outlineWidth", "2"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var outWidth) ? outWidth : 2,
            AmbientOcclusion = Get(entity, "enableAO", "1") == "1",
            AoScale = float.TryParse(Get(entity, "aoSize", "1000"), NumberStyles.Float, CultureInfo.InvariantCulture, out var aoSize) ? aoSize : 1000,
            Sampling = ParseSampling(Get(entity, "ssaam", "3")),
            WriteVtf = outputMode == "0",
            WriteDds = outputMode is "0" or "1" or "2" or "4",
            WriteTxt = outputMode is "1" or "2" or "3",
            WriteJson = outputMode == "0",
            WritePng = outputMode is "2" or "3" or "5"
        };
    }

    public void ConfigureCamera(VmfDocument vmf, IReadOnlyCollection<Solid> layout)
    {
        MapBounds = Bounds3.FromSolids(layout);
        foreach (var marker in vmf.Entities.Where(e => e.ClassName.Equals("tar_min", StringComparison.OrdinalIgnoreCase)))
        {
            // Math.Max lets a tar_min only raise the floor, never push it below the geometry. With
            // several markers the highest one wins, and likewise the lowest tar_max wins below.
            MapBounds.MinY = Math.Max(marker.Origin.ToGl().Y, MapBounds.MinY);
        }

        foreach (var marker in vmf.Entities.Where(e => e.ClassName.Equals("tar_max", StringComparison.OrdinalIgnoreCase)))
        {
            MapBounds.MaxY = Math.Min(marker.Origin.ToGl().Y, MapBounds.MaxY);
        }

        // The view spans the bounds' X range, negated back, and its Z range, with 128 units of
        // margin on every side.
        var left = -MapBounds.MaxX - 128;
        var right = -MapBounds.MinX + 128;
        var bottom = MapBounds.MinZ - 128;
        var top = MapBounds.MaxZ + 128;
        var width = right - left;
        var height = top - bottom;
        // The larger extent makes the view square, and the offsets centre the shorter axis: width
        // 3000 and height 2000 give scale 3000, offsetX 0 and offsetY 500.
        var scale = MathF.Max(width, height);
        var offsetX = (scale - width) * 0.5f;
        var offsetY = (scale - height) * 0.5f;
        // Snaps the scale to a multiple of 10.24 units (0.01 of 1024): 3000 gives round(292.97) =
        // 293 steps, about 3000.32.
        RenderOrthoScale = MathF.Round(scale / 1024f / 0.01f) * 0.01f * 1024f;
        // With no layout vertices the bounds stay infinite and the scale comes out as negative
        // infinity, so this guard restores 1024.
        if (RenderOrthoScale <= 0)
        {
            RenderOrthoScale = 1024f;
        }

        ViewOrigin = new Vector2(left - offsetX, top + offsetY);

        var divisions = vmf.Entities
            .Where(e => e.ClassName.Equals("tar_map_divider", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Origin.ToGl().Y)
            .Order()
            .ToList();

        // Clearing first means a second call replaces the layers instead of appending to them.
        Layers.Clear();
        if (divisions.Count == 0)
        {
            Layers.Add(new RadarLayer(10000, -10000));
            return;
        }

        // N dividers give N+1 layers, bottom first, each as (Max, Min). The outermost layers use
        // ±10000 as their open ends.
        Layers.Add(new RadarLayer(divisions[0], -10000));
        // For example, dividers at heights 256 and 0 sort to [0, 256] and give the layers (0,
        // -10000), (256, 0) and (10000, 256).
        for (var i = 0; i < divisions.Count - 1; i++)
        {
            Layers.Add(new RadarLayer(divisions[i + 1], divisions[i]));
        }

        Layers.Add(new RadarLayer(10000, divisions[^1]));
    }

    private static string Get(Entity ent, string key, string fallback) => ent.KeyValues.GetValueOrDefault(key, fallback);

    /// <summary>
    /// Schemes -1 and -2 both map to gradient map 0. Any other value goes into the file name
    /// unchecked, so "3" gives gradientmap_3.png.
    /// </summary>
    private static string GradientPath(string scheme) => scheme is "-1" or "-2"
        ? "textures/gradients/gradientmap_0.png"
        : "textures/gradients/gradientmap_" + scheme + ".png";

    /// <summary>
    /// Only 0, 1 and 2 are matched; every other string, including the default 3, selects FXAA.
    /// </summary>
    private static SamplingMode ParseSampling(string value) => value switch
    {
        "1" => SamplingMode.Msaa4x,
        "2" => SamplingMode.Msaa16x,
        "0" => SamplingMode.None,
        _ => SamplingMode.Fxaa
    };

    private static Rgba ParseColor(string text)
    {
        // byte.Parse throws on a non-numeric part or on a value above 255. A missing red, green or
        // blue reads as 0 and a missing alpha as 255, so "10 20" gives (10, 20, 0, 255).
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => byte.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Rgba(parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2), parts.Length > 3 ? parts[3] : (byte)255);
    }
}
