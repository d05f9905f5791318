using System.Numerics;

namespace Lambda.Tests;

/// <summary>The test maps, built in code; Sample is the one committed under stubs/game.</summary>
public static class NavMaps
{
    /// <summary>
    /// A walled room, its floor two brushes meeting at x 0, with a platform reached by a ramp, a ladder brush on its east side and a
    /// func_useableladder on its south side, a displacement patch, spawns, and a sealed box outside.
    /// </summary>
    public static BspBuilder Room(bool spawns = true)
    {
        var map = new BspBuilder()
            .Box(-512, -512, -16, 0, 512, 0).Box(0, -512, -16, 512, 512, 0)
            .Box(-528, -528, -16, -512, 528, 256).Box(512, -528, -16, 528, 528, 256)
            .Box(-512, -528, -16, 512, -512, 256).Box(-512, 512, -16, 512, 528, 256)
            .Box(128, 128, 0, 384, 384, 128)
            // Ramp from (y -128, z 0) up to the platform's north edge (y 128, z 128).
            .Brush(BspBuilder.Solid, (Vector3.UnitX, 256), (-Vector3.UnitX, -128), (Vector3.UnitY, 128),
                   (-Vector3.UnitY, 128), (-Vector3.UnitZ, 0), (new Vector3(0, -0.5f, 1), 64))
            .Box(384, 224, 0, 392, 288, 128, BspBuilder.Ladder)
            .Displacement(-448, -448, -192, -192, 0, (i, j) => 4 + 7 * i)
            // The sealed box: floor, walls and roof around a 256 x 256 x 128 room.
            .Box(700, -128, -16, 956, 128, 0).Box(700, -128, 128, 956, 128, 144)
            .Box(684, -144, -16, 700, 144, 144).Box(956, -144, -16, 972, 144, 144)
            .Box(700, -144, -16, 956, -128, 144).Box(700, 128, -16, 956, 144, 144)
            .Entity("classname", "worldspawn")
            .Entity("classname", "func_useableladder", "point0", "256 392 0", "point1", "256 392 128");
        if (spawns)
            map.Entity("classname", "info_player_terrorist", "origin", "-256 0 1")
               .Entity("classname", "info_player_counterterrorist", "origin", "0 -256 1");
        return map;
    }

    /// <summary>Two slabs 16 units apart: a floor with no room to stand on it.</summary>
    public static BspBuilder NoFloor() => new BspBuilder().Box(0, 0, 0, 256, 256, 16).Box(0, 0, 32, 256, 256, 48);

    /// <summary>
    /// The room with the stand-in box prop: a VPHYSICS static prop turned 45 degrees, a BBOX static
    /// prop, a prop_physics, and a static prop whose model is nowhere.
    /// </summary>
    public static BspBuilder Sample() => Room()
        .StaticProp("models/props/box.mdl", new Vector3(-300, 100, 0), new Vector3(0, 45, 0), 6)
        .StaticProp("models/props/box.mdl", new Vector3(0, 300, 0), Vector3.Zero, 2)
        .StaticProp("models/props/missing.mdl", new Vector3(-100, -100, 0), Vector3.Zero, 6)
        .Entity("classname", "prop_physics", "model", "models/props/box.mdl", "origin", "300 -300 0", "angles", "0 0 0");
}
