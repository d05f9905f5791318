/*
 * Builds the ladder part of a nav mesh from a compiled map. Ladder-content brushes become boxes,
 * and touching boxes are merged before each box becomes a ladder. func_useableladder entities add
 * ladders only where no brush box lies near their midpoint. Each candidate is oriented by segment
 * probes against the world collision, trimmed at both ends until the space in front is clear, and
 * then matched to nav areas near its bottom and top. Ladders that have a bottom area and some top
 * area get ids from 1 and are registered in those areas' Ladders lists, so Build needs the
 * finished area list.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Lambda.FenmeLix.NavMeshGenerator;

/// <summary>Detects ladders from func_useableladder entities and ladder-content brushes, then connects them to nav areas.</summary>
public static partial class NavLadderBuilder
{
    /// <summary>
    /// Bit tested against each brush's contents to select ladder brushes.
    /// </summary>
    const int ContentsLadder = 0x20000000;
    /// <summary>
    /// Serves as the margin around brush boxes that suppresses entity ladders, the width of entity
    /// ladders, and the clear space required in front of a ladder. Doubled, it is the farthest step
    /// when searching for areas.
    /// </summary>
    const float MinLadderClearance = 32f;

    public static List<NavLadder> Build(BspFile bsp, BspCollision world, List<NavArea> areas, float stepSize)
    {
        var boxes = CollectLadderBrushBoxes(bsp);
        MergeTouchingBoxes(boxes);
        var ladders = new List<NavLadder>();
        foreach (var (mins, maxs) in boxes)
        {
            var ladder = CreateLadder(world, mins, maxs, stepSize);
            if (ladder != null)
                ladders.Add(ladder);
        }
        // An entity ladder is skipped when its midpoint lies within 32 units of a merged brush box
        // on every axis, so a ladder described both ways is built once.
        foreach (var (a, b) in CollectUseableLadders(bsp))
        {
            var mid = (a + b) * 0.5f;
            if (!boxes.Any(box => mid.X > box.mins.X - MinLadderClearance && mid.X < box.maxs.X + MinLadderClearance
                               && mid.Y > box.mins.Y - MinLadderClearance && mid.Y < box.maxs.Y + MinLadderClearance
                               && mid.Z > box.mins.Z - MinLadderClearance && mid.Z < box.maxs.Z + MinLadderClearance))
            {
                // The endpoints are ordered so the lower one becomes the bottom.
                var ladder = CreateLadderFromLine(world, a.Z < b.Z ? a : b, a.Z < b.Z ? b : a, stepSize);
                if (ladder != null) ladders.Add(ladder);
            }
        }
        var final = new List<NavLadder>();
        uint id = 1;
        foreach (var l in ladders)
        {
            ConnectLadder(l, areas);
            // Ladders with no area at the bottom or none at the top are dropped before taking an
            // id, so ids stay consecutive among kept ladders.
            if (l.BottomArea == null || !l.TopAreas().Any())
                continue;
            l.Id = id++;
            l.BottomArea.Ladders[0].Add(l);
            // Distinct stops an area found from two top directions from listing the same ladder
            // twice.
            foreach (var a in l.TopAreas().Distinct())
                a.Ladders[1].Add(l);
            final.Add(l);
        }
        return final;
    }

    static List<(Vector3 mins, Vector3 maxs)> CollectLadderBrushBoxes(BspFile bsp)
    {
        var result = new List<(Vector3, Vector3)>();
        foreach (var brush in bsp.Brushes)
        {
            if ((brush.Contents & ContentsLadder) == 0) continue;
            // Bounds start unbounded, and each axis-aligned side tightens one of them.
            var mn = new Vector3(float.MinValue);
            var mx = new Vector3(float.MaxValue);
            for (int i = 0; i < brush.NumSides; i++)
            {
                var plane = bsp.Planes[bsp.BrushSides[brush.FirstSide + i].PlaneNum];
                var n = plane.Normal;
                var dist = plane.Dist;
                // A side with normal +X at distance d caps max X at d, and a side with normal -X
                // caps min X at -d, so dist -32 gives min X 32. Sloped sides are ignored.
                if (n.X > 0.999f) mx.X = Math.Min(mx.X, dist);
                else if (n.X < -0.999f) mn.X = Math.Max(mn.X, -dist);
                else if (n.Y > 0.999f) mx.Y = Math.Min(mx.Y, dist);
                else if (n.Y < -0.999f) mn.Y = Math.Max(mn.Y, -dist);
                else if (n.Z > 0.999f) mx.Z = Math.Min(mx.Z, dist);
                else if (n.Z < -0.999f) mn.Z = Math.Max(mn.Z, -dist);
            }
            // A brush is kept only if every axis got both bounds and none is inverted.
            if (mn.X <= mx.X && mn.Y <= mx.Y && mn.Z <= mx.Z
                && mn.X != float.MinValue && mx.X != float.MaxValue
                && mn.Y != float.MinValue && mx.Y != float.MaxValue
                && mn.Z != float.MinValue && mx.Z != float.MaxValue)
                result.Add((mn, mx));
        }
        return result;
    }

    static List<(Vector3 p0, Vector3 p1)> CollectUseableLadders(BspFile bsp)
    {
        var result = new List<(Vector3, Vector3)>();
        // Splitting at closing braces leaves one entity's keys per piece. A piece counts as a
        // ladder when it contains the quoted classname anywhere.
        foreach (var block in bsp.Entities.Split('}'))
        {
            if (!block.Contains("\"func_useableladder\"")) continue;
            var p0 = ParseVectorKey(block, "point0");
            var p1 = ParseVectorKey(block, "point1");
            if (p0 != null && p1 != null) result.Add((p0.Value, p1.Value));
        }
        return result;
    }

    static Vector3? ParseVectorKey(string block, string key)
    {
        // Matches the quoted key, then whitespace, then a quoted value with no inner quotes.
        var m = Regex.Match(block, "\"" + key + "\"\\s+\"([^\"]+)\"");
        if (!m.Success) return null;
        var parts = m.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The value must be exactly three space-separated numbers parsed with the invariant
        // culture. Anything else yields null, and the caller then skips the entity.
        if (parts.Length != 3
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            return null;
        return new Vector3(x, y, z);
    }

    static void MergeTouchingBoxes(List<(Vector3 mins, Vector3 maxs)> boxes)
    {
        bool changed = true;
        // Each pass merges at most one pair and then restarts the scan, because RemoveAt shifts
        // indices. The loop ends after a pass with no merge.
        while (changed) {
            changed = false;
            for (int i = 0; i < boxes.Count && !changed; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    var (amin, amax) = boxes[i];
                    var (bmin, bmax) = boxes[j];
                    // Boxes count as touching when their intervals overlap or lie within 2 units
                    // on all three axes. For example, X ranges 0–10 and 11–20 pass because 11 <=
                    // 12.
                    if (amin.X <= bmax.X + 2 && bmin.X <= amax.X + 2
                        && amin.Y <= bmax.Y + 2 && bmin.Y <= amax.Y + 2
                        && amin.Z <= bmax.Z + 2 && bmin.Z <= amax.Z + 2)
                    {
                        // The union replaces box i so it can absorb further neighbours on later
                        // passes.
                        boxes[i] = (Vector3.Min(amin, bmin), Vector3.Max(amax, bmax));
                        boxes.RemoveAt(j);
                        changed = true;
                        break;
                    }
                }
        }
    }

    /// <summary>
    /// North is -Y and South is +Y, and every other value falls to the West case.
    /// </summary>
    static Vector3 DirVector(NavDir dir) => dir switch {
        NavDir.North => new Vector3(0, -1, 0),
        NavDir.East => new Vector3(1, 0, 0),
        NavDir.South => new Vector3(0, 1, 0),
        _ => new Vector3(-1, 0, 0)
    };

    static NavDir DirLeft(NavDir dir) => dir switch {
        NavDir.North => NavDir.West,
        NavDir.South => NavDir.East,
        NavDir.East => NavDir.North,
        _ => NavDir.South
    };

    /// <summary>
    /// Relies on the directions being numbered 0 to 3 with opposites two apart, so 3 maps to 1.
    /// </summary>
    static NavDir Opposite(NavDir dir) => (NavDir)(((int)dir + 2) & 3);

    /// <summary>Creates a ladder from a ladder brush box: it spans the box vertically and faces away from a blocked side.</summary>
    static NavLadder? CreateLadder(BspCollision world, Vector3 mins, Vector3 maxs, float stepSize)
    {
        var ladder = new NavLadder {
            Top = new Vector3((mins.X + maxs.X) * 0.5f, (mins.Y + maxs.Y) * 0.5f, maxs.Z),
            Bottom = new Vector3((mins.X + maxs.X) * 0.5f, (mins.Y + maxs.Y) * 0.5f, mins.Z),
        };
        var width = maxs.X - mins.X;
        var depth = maxs.Y - mins.Y;
        // A box longer in X than in Y must face north or south. Equal sides take the east/west
        // branch.
        if (width > depth)
        {
            var probe = new Vector3(0, stepSize, stepSize * 0.5f);
            // A vertical segment one step south, inset half a step from each end, tests for a
            // wall. If the south side is blocked, the ladder faces north.
            var blockedSouth = world.IsSegmentBlocked(ladder.Bottom + probe, ladder.Top + new Vector3(0, stepSize, -stepSize * 0.5f));
            ladder.Dir = blockedSouth ? NavDir.North : NavDir.South;
            ladder.Width = width;
        }
        else
        {
            var probe = new Vector3(stepSize, 0, stepSize * 0.5f);
            var blockedEast = world.IsSegmentBlocked(ladder.Bottom + probe, ladder.Top + new Vector3(stepSize, 0, -stepSize * 0.5f));
            ladder.Dir = blockedEast ? NavDir.West : NavDir.East;
            ladder.Width = depth;
        }
        return FinishLadder(world, ladder);
    }

    static NavLadder? CreateLadderFromLine(BspCollision world, Vector3 bottom, Vector3 top, float stepSize)
    {
        // Entity ladders have no box, so their width is fixed at 32.
        var ladder = new NavLadder { Top = top, Bottom = bottom, Width = MinLadderClearance };
        Span<bool> open = stackalloc bool[4];
        for (int d = 0; d < 4; d++)
        {
            var probe = DirVector((NavDir)d) * stepSize;
            // Each direction is probed with a segment one step out, inset half a step from both
            // ends.
            open[d] = !world.IsSegmentBlocked(bottom + probe + new Vector3(0, 0, stepSize * 0.5f), top + probe + new Vector3(0, 0, -stepSize * 0.5f));
        }
        // The first choice is the lowest-numbered open direction whose opposite is blocked.
        // Failing that, any open direction is used, and when all four are blocked no ladder is
        // made.
        int best = -1;
        for (int d = 0; d < 4; d++)
            if (open[d] && !open[(int)Opposite((NavDir)d)]) { best = d; break; }
        if (best < 0)
            for (int d = 0; d < 4; d++)
                if (open[d]) { best = d; break; }
        if (best < 0) return null;
        ladder.Dir = (NavDir)best;
        return FinishLadder(world, ladder);
    }

    static NavLadder? FinishLadder(BspCollision world, NavLadder ladder)
    {
        var step = DirVector(ladder.Dir);
        var dir = ladder.Top - ladder.Bottom;
        var len = dir.Length();
        // Ladders under one unit long are rejected before the direction is normalised.
        if (len < 1) return null;
        dir /= len;
        // Move bottom and top inward until the space in the ladder's direction is clear.
        for (var s = 0f; s <= len; s += 10f)
        {
            var p = ladder.Bottom + s * dir;
            // Samples are taken every 10 units. If none is clear, the endpoint stays put. For
            // example, a ladder blocked in front for its lowest 15 units gets its bottom at s =
            // 20.
            if (!world.IsSegmentBlocked(p, p + step * MinLadderClearance)) { ladder.Bottom = p; break; }
        }
        for (var s = 0f; s <= len; s += 10f)
        {
            var p = ladder.Top - s * dir;
            if (!world.IsSegmentBlocked(p, p + step * MinLadderClearance)) { ladder.Top = p; break; }
        }
        // The length is recomputed from the trimmed endpoints, and the ladder is dropped if it is
        // under one unit.
        ladder.Length = (ladder.Top - ladder.Bottom).Length();
        return ladder.Length >= 1f ? ladder : null;
    }

    /// <summary>Finds the nav areas the ladder meets: on the bottom, and the one in the mounting direction plus any other one at the top.</summary>
    static void ConnectLadder(NavLadder ladder, List<NavArea> areas)
    {
        var mountDir = DirVector(ladder.Dir);
        var left = DirVector(DirLeft(ladder.Dir));
        // The bottom area is sought in the facing direction, while the top is searched in all four
        // horizontal directions.
        ladder.BottomArea = FindAreaNear(areas, ladder.Bottom, mountDir);
        ladder.TopForwardArea = FindAreaNear(areas, ladder.Top, -mountDir);
        ladder.TopBehindArea = FindAreaNear(areas, ladder.Top, mountDir);
        ladder.TopLeftArea = FindAreaNear(areas, ladder.Top, left);
        ladder.TopRightArea = FindAreaNear(areas, ladder.Top, -left);
        // Any top slot that found the bottom area is cleared, so one area is never linked as both
        // ends.
        if (ladder.TopBehindArea == ladder.BottomArea) ladder.TopBehindArea = null;
        if (ladder.TopForwardArea == ladder.BottomArea) ladder.TopForwardArea = null;
        if (ladder.TopLeftArea == ladder.BottomArea) ladder.TopLeftArea = null;
        if (ladder.TopRightArea == ladder.BottomArea) ladder.TopRightArea = null;
    }

    /// <summary>
    /// The area a climber reaches by stepping from <paramref name="point"/> in
    /// <paramref name="direction"/>: the first whose rectangle holds the step, in steps of 8 units
    /// up to twice the ladder clearance, with its surface there within half a player's height of
    /// the point. The closest in height wins among those at one step.
    /// </summary>
    static NavArea? FindAreaNear(List<NavArea> areas, Vector3 point, Vector3 direction)
    {
        // Probes run at 8, 16, up to 64 units, which is eight distances, and a hit at a nearer
        // distance wins outright.
        for (var distance = 8f; distance <= MinLadderClearance * 2f; distance += 8f)
        {
            var probe = point + direction * distance;
            NavArea? best = null;
            // Starting the best delta at half a human height makes that height the acceptance
            // limit.
            var bestDelta = NavMeshBuilder.HalfHumanHeight;
            foreach (var area in areas)
            {
                // NwCorner acts as the minimum and SeCorner as the maximum in X and Y, with edges
                // included.
                if (probe.X < area.NwCorner.X || probe.X > area.SeCorner.X
                    || probe.Y < area.NwCorner.Y || probe.Y > area.SeCorner.Y)
                    continue;
                var delta = MathF.Abs(NavMeshBuilder.AreaZAt(area, probe.X, probe.Y) - point.Z);
                // Because the test is <=, a later area with an equal height difference replaces an
                // earlier one.
                if (delta <= bestDelta)
                {
                    bestDelta = delta;
                    best = area;
                }
            }
            if (best != null)
                return best;
        }
        return null;
    }
}
