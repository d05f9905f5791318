using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator;

/// <summary>A walkable axis-aligned rectangle produced by the generator.</summary>
public sealed class NavArea
{
    public uint Id;
    public NavAttributes Attributes;
    public Vector3 NwCorner;
    public Vector3 SeCorner;

    /// <summary>Height at the north-east corner.</summary>
    public float NeZ;

    /// <summary>Height at the south-west corner.</summary>
    public float SwZ;

    /// <summary>Connected areas per direction.</summary>
    public readonly List<NavArea>[] Connections = { new(), new(), new(), new() };

    /// <summary>Ladders touching the area; index 0 holds ladders whose bottom is at this area, index 1 those whose top is.</summary>
    public readonly List<NavLadder>[] Ladders = { new(), new() };
}
