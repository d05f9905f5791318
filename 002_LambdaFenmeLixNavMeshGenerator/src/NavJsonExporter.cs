/*
 * Builds one compact JSON document from the nav mesh and writes it to the given path. The document
 * holds a format tag and version, the map name, the prop triangles as an optional flat array of
 * coordinates, the ladders with the ids of their top and bottom areas, and the areas with four
 * corners and an id list for each direction. Areas refer to each other only by Id, so ids should
 * be assigned before this is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Lambda.FenmeLix.NavMeshGenerator
{
    /// Serializes the nav mesh (areas, ladders and optionally the prop triangles it was generated
    /// against) to JSON - a lightweight handoff/diagnostics path.
    public static class NavJsonExporter
    {
        public static void Write(string path, string mapName, IReadOnlyList<NavArea> areas, IReadOnlyList<NavLadder> ladders, IReadOnlyList<(Vector3, Vector3, Vector3)>? propTris = null)
        {
            // The prop triangles the nav mesh was generated against, rounded to 0.1 units -
            // null/empty writes no coordinates.
            float[]? propTriCoords = null;
            if (propTris is { Count: > 0 })
            {
                // Each triangle takes nine floats (three vertices of X, Y, Z), so 2 triangles fill
                // an 18-element array in vertex order.
                propTriCoords = new float[propTris.Count * 9];
                int ci = 0;
                foreach (var (t0, t1, t2) in propTris)
                {
                    foreach (var p in new[] { t0, t1, t2 })
                    {
                        // Rounds to one decimal place, e.g. 12.34 becomes 12.3. MathF.Round with a
                        // digit count rounds midpoints to even.
                        propTriCoords[ci++] = MathF.Round(p.X, 1);
                        propTriCoords[ci++] = MathF.Round(p.Y, 1);
                        propTriCoords[ci++] = MathF.Round(p.Z, 1);
                    }
                }
            }

            // Anonymous-type property names become the JSON keys exactly as written. A null
            // propTriCoords is still written, as "propTris": null, under the default serializer
            // options.
            var doc = new
            {
                format = "navmesh-json",
                version = 1,
                map = mapName,
                propTris = propTriCoords,
                ladders = ladders.Select(l => new
                {
                    id = l.Id,
                    width = l.Width,
                    dir = (int)l.Dir,
                    top = new[] { l.Top.X, l.Top.Y, l.Top.Z },
                    bottom = new[] { l.Bottom.X, l.Bottom.Y, l.Bottom.Z },
                    tops = l.TopAreas().Distinct().Select(a => a.Id).ToArray(),
                    bottomArea = l.BottomArea?.Id ?? 0,
                }).ToArray(),
                areas = areas.Select(a => new
                {
                    id = a.Id,
                    attributes = (int)a.Attributes,
                    // Corners in order NW, NE, SE, SW; NE and SW use their own stored heights.
                    corners = new[] {
                        new[] { a.NwCorner.X, a.NwCorner.Y, a.NwCorner.Z },
                        new[] { a.SeCorner.X, a.NwCorner.Y, a.NeZ },
                        new[] { a.SeCorner.X, a.SeCorner.Y, a.SeCorner.Z },
                        new[] { a.NwCorner.X, a.SeCorner.Y, a.SwZ },
                    },
                    connections = new
                    {
                        north = a.Connections[0].Select(o => o.Id).ToArray(),
                        east = a.Connections[1].Select(o => o.Id).ToArray(),
                        south = a.Connections[2].Select(o => o.Id).ToArray(),
                        west = a.Connections[3].Select(o => o.Id).ToArray(),
                    }
                }).ToArray()
            };
            // With WriteIndented off, the whole document is written as a single line.
            // File.WriteAllText replaces any existing file at the path.
            File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = false }));
        }
    }
}
