using System.Numerics;

namespace Lambda.FenmeLix.NavMeshGenerator;

public sealed class NavMeshBuilder
{
    public const float GenerationStepSize = 25f;
    public const float StepHeight = 18f;
    public const float JumpCrouchHeight = 64f;
    public const float DeathDrop = 400f;
    public const float HumanHeight = 71f;
    public const float HalfHumanHeight = 35.5f;
    public const float MaxUnitZSlope = 0.7f;

    /// <summary>
    /// Grid point (gx, gy) sits at world (gx * StepSize, gy * StepSize). Every grid-to-world
    /// conversion in this class uses this value, not GenerationStepSize.
    /// </summary>
    public float StepSize { get; init; } = GenerationStepSize;

    private readonly BspCollision _world;
    /// <summary>
    /// A column can hold several samples when floors are stacked. They are added top-down in trace
    /// order, and cells refer to them by index into this list.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<Sample>> _nodes = [];
    private readonly Dictionary<(int X, int Y), List<Cell>> _cells = [];

    private struct Sample
    {
        public float Z;
        public bool Crouch;
    }

    public NavMeshBuilder(BspCollision world)
    {
        _world = world;
    }

    /// <summary>Builds the walkable area, grows it into rectangles, and links them.</summary>
    public List<NavArea> Build(Action<string>? log = null)
    {
        log ??= _ => { };
        SampleNodes(log);
        BuildCells();
        log($"  formed {_cells.Values.Sum(l => l.Count)} walkable grid cells");
        var areas = MergeIntoAreas();
        log($"  merged into {areas.Count} nav areas");
        ConnectAreas(areas);
        log($"  created {areas.Sum(a => a.Connections.Sum(c => c.Count))} directed connections");
        return areas;
    }

    /// <summary>
    /// Walks a vertical line down the map at every grid point, and reports each surface which
    /// something can stand on, along with whether there's room above to stand up on it.
    /// </summary>
    private void SampleNodes(Action<string> log)
    {
        var minX = (int)MathF.Floor(_world.WorldMins.X / StepSize);
        var minY = (int)MathF.Floor(_world.WorldMins.Y / StepSize);
        var maxX = (int)MathF.Ceiling(_world.WorldMaxs.X / StepSize);
        var maxY = (int)MathF.Ceiling(_world.WorldMaxs.Y / StepSize);
        var topZ = _world.WorldMaxs.Z - 1f;
        var bottomZ = _world.WorldMins.Z + 1f;
        var nodeCount = 0L;

        for (var gy = minY; gy <= maxY; gy++)
        {
            for (var gx = minX; gx <= maxX; gx++)
            {
                var x = gx * StepSize;
                var y = gy * StepSize;
                List<Sample>? samples = null;

                var start = topZ;
                // Caps a column at 64 traces, so a column that keeps hitting surfaces cannot stall
                // the build.
                for (var safety = 0; safety < 64 && start > bottomZ; safety++)
                {
                    var hit = _world.CastVertical(x, y, start, bottomZ);
                    if (!hit.DidHit)
                        break;

                    // A normal Z below 0.7 is too steep to stand on. The surface is still stepped
                    // past so floors below it get sampled.
                    if (hit.Normal.Z >= MaxUnitZSlope && HasClearance(x, y, hit.Z, out var crouch))
                    {
                        (samples ??= []).Add(new Sample { Z = hit.Z, Crouch = crouch });
                        nodeCount++;
                    }

                    // Resume just below what we just hit, so floors beneath it stay reachable.
                    start = hit.Z - 1f;

                    // ...and get out of the solid we hit, so the trace can
                    // never land on the same surface twice and loop.
                    while (start > bottomZ && _world.IsPointSolid(x, y, start))
                        start -= 8f;
                }

                // Only columns with at least one usable sample get an entry, so a missing key
                // means no floor there.
                if (samples != null)
                    _nodes[(gx, gy)] = samples;
            }
        }

        log($"  sampled {maxX - minX + 1}x{maxY - minY + 1} grid, {nodeCount} walkable nodes");
    }

    /// <summary>
    /// Decides how much room there is above a surface: the full 71 units to stand,
    /// half of it to crouch, or not enough to use at all.
    /// </summary>
    private bool HasClearance(float x, float y, float floorZ, out bool crouch)
    {
        crouch = false;
        // Starts half a unit above the floor so the trace does not report the floor itself.
        var hit = _world.CastVertical(x, y, floorZ + 0.5f, floorZ + HumanHeight);
        if (!hit.DidHit)
            return true;   // nothing overhead within standing height: clearly enough

        // A gap of 35.5 to 71 units means crouch only. Under 35.5 the surface is unusable.
        var availableHeight = hit.Z - floorZ;
        if (availableHeight >= HalfHumanHeight)
        {
            crouch = true;
            return true;
        }
        return false;
    }

    /// <summary>The sample at this grid point whose height is closest to <paramref name="nearZ"/>, if it's within <paramref name="maxDelta"/>.</summary>
    private bool TryGetSample((int X, int Y) node, float nearZ, float maxDelta, out int index, out float z)
    {
        index = -1;
        z = 0f;
        if (!_nodes.TryGetValue(node, out var samples))
            return false;

        var best = float.MaxValue;
        for (var i = 0; i < samples.Count; i++)
        {
            var delta = MathF.Abs(samples[i].Z - nearZ);
            if (delta < best)
            {
                best = delta;
                index = i;
                z = samples[i].Z;
            }
        }
        // When the nearest sample is beyond maxDelta, index and z still hold that sample but false
        // is returned. Callers must ignore them then.
        return index >= 0 && best <= maxDelta;
    }

    /// <summary>
    /// Every grid square on the floor where all four corners stand on walkable ground that can be
    /// traversed between them.
    /// </summary>
    private void BuildCells()
    {
        foreach (var (node, samples) in _nodes)
        {
            var (nx, ny) = node;
            for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
            {
                var z = samples[sampleIndex].Z;
                if (TryGetSample((nx + 1, ny), z, JumpCrouchHeight, out var eastID, out var eastZ) &&
                    TryGetSample((nx, ny + 1), z, JumpCrouchHeight, out var southID, out var southZ))
                {
                    // South-east corner's expected height if the square is planar:
                    var seExpectedZ = eastZ + southZ - z;
                    // The south-east corner is searched near the planar estimate, not near z, so a
                    // steady slope still finds its fourth corner.
                    if (TryGetSample((nx + 1, ny + 1), seExpectedZ, JumpCrouchHeight, out var seID, out var seZ) &&
                        GridEdgeIsTraversable(nx, ny, z, nx + 1, ny, eastZ) &&
                        GridEdgeIsTraversable(nx, ny, z, nx, ny + 1, southZ) &&
                        (MathF.Abs(seZ - seExpectedZ) <= StepHeight || GridEdgeIsTraversable(nx + 1, ny, eastZ, nx + 1, ny + 1, seZ) && GridEdgeIsTraversable(nx, ny + 1, southZ, nx + 1, ny + 1, seZ)))
                    {
                        // Gets or creates the list. One position may gain several cells, one per
                        // stacked floor.
                        var list = _cells.TryGetValue((nx, ny), out var found) ? found : _cells[(nx, ny)] = [];
                        list.Add(new Cell { NwIdx = sampleIndex, NeIdx = eastID, SwIdx = southID, SeIdx = seID });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether moving from one grid node's sample straight to a neighbouring node's sample is
    /// something a mover actually could do on the ground: either both stand within a step of each
    /// other and there's clear air between them, or the ground between them has been walked
    /// unit-by-unit along its own surface and stays within step height the entire way
    /// *and* has clearance for the whole trip, which is how a slope gets connected rather than
    /// treated as a drop at its lower end.
    /// </summary>
    private bool GridEdgeIsTraversable(int ax, int ay, float za, int bx, int by, float zb)
    {
        var a = new Vector3(ax * StepSize, ay * StepSize, za);
        var b = new Vector3(bx * StepSize, by * StepSize, zb);
        if (MathF.Abs(zb - za) <= StepHeight && MoveIsClear(a, b))
            return true;
        return FloorProfileIsTraversable(a, b);
    }

    /// <summary>
    /// Walks the straight line from <paramref name="a"/> to <paramref name="b"/> in small steps,
    /// re-tracing the actual floor along it: succeeds only if every step along the way stays on the
    /// ground at no more than <see cref="StepHeight"/> above or below the previous one, meets the
    /// ground at a slope a player can walk up, and has full clearance overhead.
    /// </summary>
    private bool FloorProfileIsTraversable(Vector3 a, Vector3 b)
    {
        var delta = new Vector2(b.X - a.X, b.Y - a.Y);
        var length = delta.Length();
        if (length < 0.001f)
            return MathF.Abs(b.Z - a.Z) <= StepHeight;

        // Trace with a little slack beyond the step-height limit; the strict per-point check below
        // is what actually decides.
        var steps = Math.Max(1, (int)MathF.Ceiling(length));   // one floor trace per Hammer unit walked
        var previousZ = a.Z;
        var previous = a;

        for (var step = 1; step <= steps; step++)
        {
            var fraction = (float)step / steps;
            var testX = a.X + delta.X * fraction;
            var testY = a.Y + delta.Y * fraction;

            // The trace window is previousZ ± 18.5, so a change of more than a step between
            // adjacent points finds no floor or fails the check below.
            var hit = _world.CastVertical(testX, testY, previousZ + StepHeight + 0.5f, previousZ - StepHeight - 0.5f);
            if (!hit.DidHit || hit.Normal.Z < MaxUnitZSlope)
                return false;

            if (MathF.Abs(hit.Z - previousZ) > StepHeight + 0.01f)
                return false;

            if (!HasClearance(testX, testY, hit.Z, out _))
                return false;

            var current = new Vector3(testX, testY, hit.Z);
            if (!MoveIsClear(previous, current))
                return false;

            previous = current;
            previousZ = hit.Z;
        }

        // The walk must actually arrive at the destination's own floor height.
        return MathF.Abs(previousZ - b.Z) <= 0.1f;
    }

    /// <summary>
    /// Whether nothing blocks a mover walking in a straight line from <paramref name="a"/> to
    /// <paramref name="b"/>, just above step height or at half a player's height.
    /// </summary>
    private bool MoveIsClear(Vector3 a, Vector3 b)
    {
        // Testing at 18.5 above the floor lets lips up to step height pass. The 35.5 test catches
        // waist-high obstacles.
        var stepOffset = new Vector3(0f, 0f, StepHeight + 0.5f);
        if (_world.IsSegmentBlocked(a + stepOffset, b + stepOffset))
            return false;
        var waistOffset = new Vector3(0f, 0f, HalfHumanHeight);
        return !_world.IsSegmentBlocked(a + waistOffset, b + waistOffset);
    }

    /// <summary>One grid square of the floor, before being merged with its neighbours.</summary>
    private sealed class Cell
    {
        public int NwIdx;
        public int NeIdx;
        public int SwIdx;
        public int SeIdx;
        public bool Claimed;
    }

    private float NodeZ((int X, int Y) node, int sampleIndex) => _nodes[node][sampleIndex].Z;
    private bool NodeCrouch((int X, int Y) node, int sampleIndex) => _nodes[node][sampleIndex].Crouch;

    /// <summary>
    /// Greedily grows rectangles of unclaimed cells whose corner heights all fit one surface,
    /// alternately extending east and south.
    /// </summary>
    private List<NavArea> MergeIntoAreas()
    {
        var areas = new List<NavArea>();
        var nextID = 1u;

        // Scan top-row first, so the first corner encountered is the true north-west one rather
        // than whatever the dictionary happens to enumerate first.
        foreach (var cellPos in _cells.Keys.OrderBy(c => c.Y).ThenBy(c => c.X).ToList())
        {
            var list = _cells[cellPos];
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Claimed)
                    continue;
                areas.Add(GrowRectangle(cellPos, i, nextID++));
            }
        }

        return areas;
    }

    private NavArea GrowRectangle((int X, int Y) origin, int originLevel, uint id)
    {
        // Cells are keyed by their offset from the origin, so (0, 0) is the origin cell and (w -
        // 1, h - 1) is the south-east one.
        var chosen = new Dictionary<(int X, int Y), Cell> { [(0, 0)] = _cells[origin][originLevel] };
        var w = 1;
        var h = 1;
        var growEast = true;
        var growSouth = true;

        while (growEast || growSouth)
        {
            if (growEast)
            {
                // At most 20 cells per side, or 500 units at the default step size.
                if (w < 20 && TryExtendEast())
                {
                    w++;
                    // A new column is adopted before the fit is checked and removed again if the
                    // fit fails, so growth stops at the last rectangle that fit.
                    if (!CornerHeightsFit())
                    {
                        ShrinkEast();
                        growEast = false;
                    }
                }
                else
                {
                    growEast = false;
                }
            }

            if (growSouth)
            {
                if (h < 20 && TryExtendSouth())
                {
                    h++;
                    if (!CornerHeightsFit())
                    {
                        ShrinkSouth();
                        growSouth = false;
                    }
                }
                else
                {
                    growSouth = false;
                }
            }
        }

        // The area is crouch-only if any of its cells is.
        var crouch = false;
        for (var dy = 0; dy < h; dy++)
            for (var dx = 0; dx < w; dx++)
            {
                var cell = chosen[(dx, dy)];
                cell.Claimed = true;
                crouch |= NodeCrouch((origin.X + dx, origin.Y + dy), cell.NwIdx);
            }

        var area = new NavArea { Id = id };
        if (crouch)
            area.Attributes |= NavAttributes.Crouch;

        area.NwCorner = new Vector3(origin.X * StepSize, origin.Y * StepSize,
            Corner(0, 0));
        area.SeCorner = new Vector3((origin.X + w) * StepSize, (origin.Y + h) * StepSize,
            Corner(w, h));
        area.NeZ = Corner(w, 0);
        area.SwZ = Corner(0, h);
        return area;

        // A corner on the far edge has no cell with its NW at that point, so the index comes from
        // the neighbouring cell's NE, SW or SE.
        float Corner(int dx, int dy)
        {
            // Each corner's step height is taken from whichever cell actually covers that corner.
            if (dx < w && dy < h)
                return NodeZ((origin.X + dx, origin.Y + dy), chosen[(dx, dy)].NwIdx);
            if (dx == w && dy < h)
                return NodeZ((origin.X + dx, origin.Y + dy), chosen[(dx - 1, dy)].NeIdx);
            if (dx < w && dy == h)
                return NodeZ((origin.X + dx, origin.Y + dy), chosen[(dx, dy - 1)].SwIdx);
            return NodeZ((origin.X + dx, origin.Y + dy), chosen[(dx - 1, dy - 1)].SeIdx);
        }

        bool TryExtendEast()
        {
            var additions = new List<((int, int), Cell)>();
            for (var dy = 0; dy < h; dy++)
            {
                var west = chosen[(w - 1, dy)];
                // The new cell must share the west cell's east corner samples, so the rectangle
                // stays on one floor layer where floors stack.
                var cell = MatchingCell((origin.X + w, origin.Y + dy), c => c.NwIdx == west.NeIdx && c.SwIdx == west.SeIdx);
                if (cell == null)
                    return false;
                additions.Add(((w, dy), cell));
            }
            // Nothing is added until the whole new column matched, so a failed extension leaves
            // chosen unchanged.
            foreach (var (key, cell) in additions)
                chosen[key] = cell;
            return true;
        }

        bool TryExtendSouth()
        {
            var additions = new List<((int, int), Cell)>();
            for (var dx = 0; dx < w; dx++)
            {
                var north = chosen[(dx, h - 1)];
                var cell = MatchingCell((origin.X + dx, origin.Y + h), c => c.NwIdx == north.SwIdx && c.NeIdx == north.SeIdx);
                if (cell == null)
                    return false;
                additions.Add(((dx, h), cell));
            }
            foreach (var (key, cell) in additions)
                chosen[key] = cell;
            return true;
        }

        bool CornerHeightsFit()
        {
            // Every corner of the whole grown rectangle must lie on the bilinear surface spanned by
            // its four outer corners, within tolerance, so the area can still slope either way.
            var nw = Corner(0, 0);
            var ne = Corner(w, 0);
            var sw = Corner(0, h);
            var se = Corner(w, h);
            // 9 units.
            const float tolerance = StepHeight * 0.5f;   // half a step's worth of height change

            for (var j = 0; j <= h; j++)
            {
                var v = (float)j / h;
                for (var i = 0; i <= w; i++)
                {
                    var u = (float)i / w;
                    // Bilinear interpolation. Example: nw = 0, ne = 10, sw = 20, se = 30 at u = v
                    // = 0.5 expects 15.
                    var expected = (nw * (1 - u) + ne * u) * (1 - v) + (sw * (1 - u) + se * u) * v;
                    if (MathF.Abs(Corner(i, j) - expected) > tolerance)
                        return false;
                }
            }
            return true;
        }

        void ShrinkEast()
        {
            for (var dy = 0; dy < h; dy++)
                chosen.Remove((w - 1, dy));
            w--;
        }

        void ShrinkSouth()
        {
            for (var dx = 0; dx < w; dx++)
                chosen.Remove((dx, h - 1));
            h--;
        }
    }

    /// <summary>
    /// The unclaimed cell at a grid position, if one matching <paramref name="matches"/> exists.
    ///
    /// Cells may share a position when floors are stacked above each other: the search only needs
    /// *some* unclaimed, matching one.
    /// </summary>
    private Cell? MatchingCell((int X, int Y) pos, Func<Cell, bool> matches)
    {
        if (!_cells.TryGetValue(pos, out var list))
            return null;
        foreach (var cell in list)
            if (!cell.Claimed && matches(cell))
                return cell;
        return null;
    }

    /// <summary>Sets every connection a mover standing in one area can genuinely use to reach an adjacent one.</summary>
    private void ConnectAreas(List<NavArea> areas)
    {
        // Sorting by north edge lets the inner loop stop once areas start too far south to touch.
        var sorted = areas.OrderBy(a => a.NwCorner.Y).ToList();
        // 25.5 allows one grid step of floor between areas, plus half a unit for float error.
        var maxGap = StepSize + 0.5f;   // up to one grid step of unclaimed floor between two neighbouring areas
        for (var index = 0; index < sorted.Count; index++)
        {
            var source = sorted[index];
            for (var otherIndex = index + 1; otherIndex < sorted.Count; otherIndex++)
            {
                var other = sorted[otherIndex];
                if (other.NwCorner.Y > source.SeCorner.Y + maxGap)
                    break;   // sorted by nwY, so nothing further along can be adjacent on this side
                TryConnect(source, other);
            }
        }
    }

    private void TryConnect(NavArea a, NavArea b)
    {
        var maxGap = StepSize + 0.5f;
        var aToBx = b.NwCorner.X - a.SeCorner.X;   // positive gap: B is east of A, with some floor between
        var bToAx = a.NwCorner.X - b.SeCorner.X;   // positive gap: A is east of B
        var aToBy = b.NwCorner.Y - a.SeCorner.Y;   // positive gap: B is south of A
        var bToAy = a.NwCorner.Y - b.SeCorner.Y;   // positive gap: A is south of B

        // How far the two areas overlap along each axis.
        var overlapX1 = MathF.Max(a.NwCorner.X, b.NwCorner.X);
        var overlapX2 = MathF.Min(a.SeCorner.X, b.SeCorner.X);
        var overlapY1 = MathF.Max(a.NwCorner.Y, b.NwCorner.Y);
        var overlapY2 = MathF.Min(a.SeCorner.Y, b.SeCorner.Y);

        // A gap above -0.5 accepts touching edges despite rounding. The overlap of at least 24.5
        // means they share a full grid step of edge.
        if (aToBx > -0.5f && aToBx <= maxGap && overlapY2 - overlapY1 >= StepSize - 0.5f)
        {
            Connect(a, b, NavDir.East, aToBx, (overlapY1 + overlapY2) * 0.5f);
            // Only the first matching side is linked for each pair of areas.
            return;
        }
        if (bToAx > -0.5f && bToAx <= maxGap && overlapY2 - overlapY1 >= StepSize - 0.5f)
        {
            Connect(b, a, NavDir.East, bToAx, (overlapY1 + overlapY2) * 0.5f);
            return;
        }
        if (aToBy > -0.5f && aToBy <= maxGap && overlapX2 - overlapX1 >= StepSize - 0.5f)
        {
            Connect(a, b, NavDir.South, aToBy, (overlapX1 + overlapX2) * 0.5f);
            return;
        }
        if (bToAy > -0.5f && bToAy <= maxGap && overlapX2 - overlapX1 >= StepSize - 0.5f)
        {
            Connect(b, a, NavDir.South, bToAy, (overlapX1 + overlapX2) * 0.5f);
        }
    }

    /// <summary>
    /// Assumes the four directions are numbered so that opposite ones are two apart: (dir + 2)
    /// &amp; 3 maps 0↔2 and 1↔3.
    /// </summary>
    private static NavDir Opposite(NavDir dir) => (NavDir)(((int)dir + 2) & 3);

    /// <summary>
    /// Establishes every direction a mover actually could traverse between these two areas: areas
    /// within a step height of each other are linked both ways if nothing blocks the move across
    /// their shared edge; otherwise, where there is floor to land on, the drop from the higher area
    /// is always linked, and the way back up only if it's no higher than a crouch-jump.
    /// </summary>
    private void Connect(NavArea from, NavArea to, NavDir dir, float gap, float mid)
    {
        var eastWest = dir == NavDir.East;

        // East/West connections run along the X axis, with Y held fixed at the two areas' shared
        // edge; South/North connections run along Y instead, with X held fixed at their shared edge.
        Vector3 PointAt(float alongAxis, float ax) =>
            eastWest ? new Vector3(alongAxis, mid, ax) : new Vector3(mid, alongAxis, ax);

        float ZOf(NavArea area, float alongAxis) => eastWest
            ? AreaZAt(area, alongAxis, mid)
            : AreaZAt(area, mid, alongAxis);

        var aEdge = eastWest ? from.SeCorner.X : from.SeCorner.Y;   // From's leading edge along this axis
        var bEdge = eastWest ? to.NwCorner.X : to.NwCorner.Y;       // To's trailing edge along this axis
        var fromEdgeZ = ZOf(from, aEdge);
        var toEdgeZ = ZOf(to, bEdge);
        var delta = toEdgeZ - fromEdgeZ;
        var reverse = Opposite(dir);

        if (MathF.Abs(delta) <= StepHeight)
        {
            // Flat-ish connection: same surface height, or within a step of it.
            if (gap > 0.5f)
                return;   // same height, but with unclaimed floor still between them: nothing to connect over

            // Both sides can genuinely be walked across, provided nothing between them actually blocks
            // the move across the shared edge.
            var fromHalf = eastWest ? (from.SeCorner.X - from.NwCorner.X) / 2f : (from.SeCorner.Y - from.NwCorner.Y) / 2f;
            var toHalf = eastWest ? (to.SeCorner.X - to.NwCorner.X) / 2f : (to.SeCorner.Y - to.NwCorner.Y) / 2f;
            // The clearance test runs from half a step inside one area to half a step inside the
            // other, or from the middle of an area narrower than a step.
            var gateFrom = aEdge - MathF.Min(StepSize / 2f, fromHalf);
            var gateTo = bEdge + MathF.Min(StepSize / 2f, toHalf);
            if (!MoveIsClear(PointAt(gateFrom, ZOf(from, gateFrom)), PointAt(gateTo, ZOf(to, gateTo))))
                return;

            AddConnection(from, to, dir);
            AddConnection(to, from, reverse);
            return;
        }

        var fromIsHigher = delta < 0f;
        var higherEdgeZ = fromIsHigher ? fromEdgeZ : toEdgeZ;
        var lowerNodeEdge = fromIsHigher ? bEdge : aEdge;
        // With a gap, the landing is tested midway across it. Without one, it is tested 2 units
        // past the edge.
        var edgePush = gap > 0.5f ? gap * 0.5f : 2f;   // how far past the edge to test for a landing
        var testGridCoord = fromIsHigher ? lowerNodeEdge + edgePush : lowerNodeEdge - edgePush;
        var gridArea = fromIsHigher ? to : from;   // the lower area owns the mover's actual landing place
        var gridCoordClamped = Math.Clamp(testGridCoord, eastWest ? gridArea.NwCorner.X : gridArea.NwCorner.Y, eastWest ? gridArea.SeCorner.X : gridArea.SeCorner.Y);
        var actualGridZ = ZOf(gridArea, gridCoordClamped);

        var heightChange = higherEdgeZ - actualGridZ;
        if (heightChange < 0f)
            return;   // the landing point is above the higher edge: no drop to connect
        if (heightChange > DeathDrop)
            return;

        // Confirm the map has floor at that point, close to the lower area's own height.
        var landingPoint = PointAt(testGridCoord, 0f);
        // The trace runs from 35.5 above the higher edge to 36 below the expected landing, so it
        // can find the lower floor through open air.
        var landingHit = _world.CastVertical(landingPoint.X, landingPoint.Y, higherEdgeZ + HalfHumanHeight, actualGridZ - 36f);
        if (!landingHit.DidHit || MathF.Abs(landingHit.Z - actualGridZ) > StepHeight)
            return;

        if (fromIsHigher)
        {
            AddConnection(from, to, dir);
            // Climbing back is only linked for rises up to 64 units, the crouch-jump height. Drops
            // are linked up to 400.
            if (heightChange <= JumpCrouchHeight)
                AddConnection(to, from, reverse);
        }
        else
        {
            AddConnection(to, from, reverse);
            if (heightChange <= JumpCrouchHeight)
                AddConnection(from, to, dir);
        }
    }

    private static void AddConnection(NavArea from, NavArea to, NavDir dir)
    {
        // Connections is indexed by (int)dir and holds no duplicates.
        var list = from.Connections[(int)dir];
        if (!list.Contains(to))
            list.Add(to);
    }

    /// <summary>
    /// Drops every area that can't be reached from the seed points, and every ladder left without
    /// both ends, then renumbers what's left.
    /// </summary>
    public static (List<NavArea> Areas, List<NavLadder> Ladders) FilterReachable(
        List<NavArea> areas, List<NavLadder> ladders, IReadOnlyList<Vector3> seeds)
    {
        // Seed off whatever walkable area is nearest each spawn point, then everything reachable
        // from there: an area walked to is an area connected in, or connected out through a ladder.
        var reachable = new HashSet<NavArea>();
        var queue = new Queue<NavArea>();
        foreach (var seed in seeds)
        {
            NavArea? nearest = null;
            // A seed whose nearest area surface is 200 or more units above or below it is ignored.
            var nearestZ = 200f;
            foreach (var area in areas)
            {
                // Allows 1 unit of slack so a seed exactly on an area edge still counts.
                if (seed.X < area.NwCorner.X - 1f || seed.X > area.SeCorner.X + 1f ||
                    seed.Y < area.NwCorner.Y - 1f || seed.Y > area.SeCorner.Y + 1f)
                    continue;
                var surfaceZ = AreaZAt(area, seed.X, seed.Y);
                if (MathF.Abs(seed.Z - surfaceZ) < nearestZ)
                {
                    nearestZ = MathF.Abs(seed.Z - surfaceZ);
                    nearest = area;
                }
            }
            if (nearest != null && reachable.Add(nearest))
                queue.Enqueue(nearest);
        }

        // Without any seeded area, everything would be dropped. The inputs are returned as given
        // instead.
        if (reachable.Count == 0)
            return (areas, ladders);   // nothing to seed from: leave the world untouched

        while (queue.Count > 0)
        {
            var area = queue.Dequeue();
            foreach (var connection in area.Connections)
                foreach (var other in connection)
                    if (reachable.Add(other))
                        queue.Enqueue(other);
            // Ladders[0] leads to the top areas and Ladders[1] to the bottom area. Both are
            // followed from a reached area.
            foreach (var up in area.Ladders[0])
                foreach (var other in up.TopAreas())
                    if (reachable.Add(other))
                        queue.Enqueue(other);
            foreach (var down in area.Ladders[1])
                if (down.BottomArea != null && reachable.Add(down.BottomArea))
                    queue.Enqueue(down.BottomArea);
        }

        var keptAreas = areas.Where(reachable.Contains).ToList();
        // Kept areas are renumbered 1..n in their original order.
        for (uint id = 1; id <= keptAreas.Count; id++)
            keptAreas[(int)(id - 1)].Id = id;

        var keptLadders = new List<NavLadder>();
        uint ladderId = 1;
        foreach (var ladder in ladders)
        {
            // Unreachable ends are cleared first, so a ladder survives only if a reachable bottom
            // and at least one reachable top remain.
            if (ladder.BottomArea != null && !reachable.Contains(ladder.BottomArea))
                ladder.BottomArea = null;
            if (ladder.TopForwardArea != null && !reachable.Contains(ladder.TopForwardArea))
                ladder.TopForwardArea = null;
            if (ladder.TopLeftArea != null && !reachable.Contains(ladder.TopLeftArea))
                ladder.TopLeftArea = null;
            if (ladder.TopRightArea != null && !reachable.Contains(ladder.TopRightArea))
                ladder.TopRightArea = null;
            if (ladder.TopBehindArea != null && !reachable.Contains(ladder.TopBehindArea))
                ladder.TopBehindArea = null;

            if (ladder.BottomArea == null || !ladder.TopAreas().Any())
                continue;   // one end was never placed: useless on its own
            ladder.Id = ladderId++;
            keptLadders.Add(ladder);
        }

        // A dropped ladder must not still be referenced from any kept area's own ladder lists.
        var keptSet = new HashSet<NavLadder>(keptLadders);
        foreach (var area in keptAreas)
            foreach (var dir in area.Ladders)
                dir.RemoveAll(l => !keptSet.Contains(l));

        return (keptAreas, keptLadders);
    }

    internal static float AreaZAt(NavArea a, float x, float y)
    {
        var spanX = a.SeCorner.X - a.NwCorner.X;
        var spanY = a.SeCorner.Y - a.NwCorner.Y;
        // Zero-width spans use the NW edge instead of dividing by zero. Points outside the area
        // clamp to its nearest edge.
        var tx = spanX <= 0f ? 0f : Math.Clamp((x - a.NwCorner.X) / spanX, 0f, 1f);
        var ty = spanY <= 0f ? 0f : Math.Clamp((y - a.NwCorner.Y) / spanY, 0f, 1f);
        var top = a.NwCorner.Z * (1 - tx) + a.NeZ * tx;
        var bottom = a.SwZ * (1 - tx) + a.SeCorner.Z * tx;
        return top * (1 - ty) + bottom * ty;
    }
}
