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

    public static VmfBuilder Sample() => Layout();
}
