using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lambda.FenmeLix.NavMeshGenerator
{
    /// Writes a Source NAV (TF2-era, version 16) mesh - sufficient for the TF2/Source 1 bot's nav loader.
    public static class NavFileWriter
    {
        private const uint NavMagicNumber = 0xFEEDFACE;
        private const uint NavVersion = 16;
        private const int MaxNavTeams = 2;

        public static void Write(string path, IReadOnlyList<NavArea> areas, IReadOnlyList<NavLadder> ladders, long bspFileSize)
        {
            using var writer = new BinaryWriter(File.Create(path), Encoding.ASCII);

            writer.Write(NavMagicNumber);
            writer.Write(NavVersion);
            writer.Write((uint)0);          // subversion
            // Truncated to 32 bits; a map of 4 GiB or more would store only the low bits.
            writer.Write((uint)bspFileSize); // BSP size used by the game to detect stale navs
            writer.Write((byte)0);          // mesh not analyzed
            writer.Write((ushort)0);        // place count - no places/names
            // Areas are written after this header in list order, and area and ladder ids are
            // written as links, so every linked area must be in the list.
            writer.Write((byte)1);          // HasUnnamedAreas
            writer.Write((uint)areas.Count);

            foreach (var area in areas) WriteArea(writer, area);

            writer.Write((uint)ladders.Count);
            foreach (var l in ladders)
            {
                writer.Write(l.Id);
                writer.Write(l.Width);
                writer.Write(l.Top.X); writer.Write(l.Top.Y); writer.Write(l.Top.Z);
                writer.Write(l.Bottom.X); writer.Write(l.Bottom.Y); writer.Write(l.Bottom.Z);
                writer.Write(l.Length);
                writer.Write((uint)l.Dir);
                // An id of 0 marks a missing neighbour area.
                writer.Write(l.TopForwardArea?.Id ?? 0);
                writer.Write(l.TopLeftArea?.Id ?? 0);
                writer.Write(l.TopRightArea?.Id ?? 0);
                writer.Write(l.TopBehindArea?.Id ?? 0);
                writer.Write(l.BottomArea?.Id ?? 0);
            }
        }

        private static void WriteArea(BinaryWriter w, NavArea area)
        {
            w.Write(area.Id);
            w.Write((int)area.Attributes);
            w.Write(area.NwCorner.X); w.Write(area.NwCorner.Y); w.Write(area.NwCorner.Z);
            w.Write(area.SeCorner.X); w.Write(area.SeCorner.Y); w.Write(area.SeCorner.Z);
            w.Write(area.NeZ);
            w.Write(area.SwZ);

            // Four directions in the order north, east, south, west, matching the JSON exporter.
            for (int d = 0; d < 4; d++)
            {
                var links = area.Connections[d];
                w.Write((uint)links.Count);
                foreach (var link in links) w.Write(link.Id);
            }

            // No hiding spots generated.
            w.Write((byte)0);

            w.Write(0u);          // no encounter paths

            w.Write((ushort)0);   // no place

            // Ladder hook-ups (up, down).
            for (int d = 0; d < area.Ladders.Length; d++)
            {
                var links = area.Ladders[d];
                w.Write((uint)links.Count);
                foreach (var link in links) w.Write(link.Id);
            }

            // Earliest occupy time per team.
            for (int c = 0; c < MaxNavTeams; c++) w.Write(0f);
            // Corner light intensities - default 1.0.
            for (int c = 0; c < 4; c++) w.Write(1.0f);
            w.Write(0u); // no visible areas
            w.Write(0u); // no area to inherit visibility from
        }
    }
}
