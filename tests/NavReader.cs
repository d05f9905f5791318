/*
 * Parses a version 16 .nav file into plain records and asserts each fixed-value field while
 * reading, so a wrong layout fails at that point. Read walks the header, the area records and the
 * ladder records in file order, then demands that the stream is fully consumed. ReachableFrom
 * walks the parsed areas and ladders breadth-first. Json only parses the companion file for the
 * tests to query.
 */
using System.Numerics;
using System.Text.Json;

namespace Lambda.Tests;

public sealed record NavAreaRecord(uint Id, int Attributes, Vector3 Nw, Vector3 Se, float NeZ, float SwZ, uint[][] Connections, uint[][] Ladders);
public sealed record NavLadderRecord(uint Id, float Width, Vector3 Top, Vector3 Bottom, float Length, uint Dir, uint[] Tops, uint Bottom_);

/// <summary>Reads back a version 16 .nav file, field by field, and the .nav.json beside it.</summary>
public sealed class NavReader
{
    public uint Magic, Version, BspSize;
    public List<NavAreaRecord> Areas = [];
    public List<NavLadderRecord> Ladders = [];

    public static NavReader Read(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        var nav = new NavReader { Magic = r.ReadUInt32(), Version = r.ReadUInt32() };
        // Fields with a single expected value are asserted and not kept.
        Assert.Equal(0u, r.ReadUInt32());
        nav.BspSize = r.ReadUInt32();
        Assert.Equal(0, r.ReadByte());
        Assert.Equal(0, r.ReadUInt16());
        Assert.Equal(1, r.ReadByte());
        var areaCount = r.ReadUInt32();
        for (var i = 0; i < areaCount; i++)
        {
            var id = r.ReadUInt32();
            var attributes = r.ReadInt32();
            Vector3 nw = Vec(r), se = Vec(r);
            float neZ = r.ReadSingle(), swZ = r.ReadSingle();
            var connections = Enumerable.Range(0, 4).Select(_ => Ids(r)).ToArray();
            Assert.Equal(0, r.ReadByte());
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(0, r.ReadUInt16());
            var ladders = Enumerable.Range(0, 2).Select(_ => Ids(r)).ToArray();
            // Six 32-bit values are skipped unchecked.
            r.ReadBytes(6 * 4);
            Assert.Equal(0u, r.ReadUInt32());
            Assert.Equal(0u, r.ReadUInt32());
            nav.Areas.Add(new NavAreaRecord(id, attributes, nw, se, neZ, swZ, connections, ladders));
        }
        var ladderCount = r.ReadUInt32();
        for (var i = 0; i < ladderCount; i++)
        {
            var id = r.ReadUInt32();
            var width = r.ReadSingle();
            Vector3 top = Vec(r), bottom = Vec(r);
            var length = r.ReadSingle();
            var dir = r.ReadUInt32();
            var tops = Enumerable.Range(0, 4).Select(_ => r.ReadUInt32()).ToArray();
            // The field after the four top slots is the bottom area id, kept as Bottom_.
            nav.Ladders.Add(new NavLadderRecord(id, width, top, bottom, length, dir, tops, r.ReadUInt32()));
        }
        // The stream must end exactly here, so a miscounted list or trailing data fails the read.
        Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        return nav;
    }

    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    public NavAreaRecord Area(uint id) => Areas.Single(a => a.Id == id);

    /// <summary>Every area reachable from the first through connections and ladders.</summary>
    public HashSet<uint> ReachableFrom(uint start)
    {
        // Breadth-first search from start, which is itself in the result. seen.Add both marks and
        // tests an id, so each id is queued once.
        var seen = new HashSet<uint> { start };
        var queue = new Queue<uint>([start]);
        while (queue.Count > 0)
        {
            var area = Area(queue.Dequeue());
            var next = area.Connections.SelectMany(c => c)
                .Concat(area.Ladders.SelectMany(l => l).SelectMany(id => Ladders.Single(l => l.Id == id) is var ladder ? ladder.Tops.Append(ladder.Bottom_) : []));
            // Id 0 marks an empty slot and is never followed. An id with no area makes Area throw
            // when it is dequeued.
            foreach (var id in next.Where(id => id != 0 && seen.Add(id)))
                queue.Enqueue(id);
        }
        return seen;
    }

    /// <summary>
    /// A list is stored as a 32-bit count followed by that many 32-bit ids.
    /// </summary>
    private static uint[] Ids(BinaryReader r) => Enumerable.Range(0, (int)r.ReadUInt32()).Select(_ => r.ReadUInt32()).ToArray();

    private static Vector3 Vec(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
