namespace Lambda.Tests;

/// <summary>The radar test maps, built in code; Sample is the one committed under stubs/game.</summary>
public static class RadarMaps
{
    /// <summary>
    /// A 1024-unit square floor at z 0 and a raised block (z 128) in its north-east quarter, both
    /// in tar_layout, with walls outside the layout.
    /// </summary>
    public static VmfBuilder Layout() => new VmfBuilder()
        .Box(-512, -512, -16, 512, 512, 0, "tar_layout")
        .Box(0, 0, 0, 512, 512, 128, "tar_layout")
        .Box(-528, -512, -16, -512, 512, 256).Box(512, -512, -16, 528, 512, 256);

    /// <summary>
    /// The layout with one of each feature in its south-west quarter, 100 units square: a cover
    /// crate at (-350, -350), an overlap patch at (-150, -350), a tar_mask hole at (-350, -150), a
    /// buyzone at (-350, 250), a bomb target at (-150, 250) and a hostage rescue at (-150, 50);
    /// then a tar_config with the given keys.
    /// </summary>
    public static VmfBuilder Features(params string[] config) => Layout()
        .Box(-400, -400, 0, -300, -300, 64, "tar_cover")
        .Box(-200, -400, 0, -100, -300, 8, "tar_overlap")
        .Box(-400, -200, 0, -300, -100, 1, "tar_mask")
        .Entity(["classname", "func_buyzone"], [-400, 200, 0, -300, 300, 64])
        .Entity(["classname", "func_bomb_target"], [-200, 200, 0, -100, 300, 64])
        .Entity(["classname", "func_hostage_rescue"], [-200, 0, 0, -100, 100, 64])
        .Entity(["classname", "tar_config", .. config]);

    /// <summary>A floor at z 0 in the west half and one at z 256 in the east half, with a divider at z 128.</summary>
    public static VmfBuilder Layers(params string[] config) => new VmfBuilder()
        .Box(-512, -512, -16, 0, 512, 0, "tar_layout")
        .Box(0, -512, 240, 512, 512, 256, "tar_layout")
        .Entity("classname", "tar_map_divider", "origin", "0 0 128")
        .Entity(["classname", "tar_config", .. config]);

    public static VmfBuilder Sample() => Layout();
}
