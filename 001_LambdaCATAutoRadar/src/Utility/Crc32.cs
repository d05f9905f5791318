/*
 * Table-driven CRC over two byte arrays fed one after the other, starting from all ones and
 * inverting at the end, so the result equals the CRC of their concatenation.
 */
namespace Lambda.CAT.AutoRadar.Utility;

internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(byte[] first, byte[] second)
    {
        uint crc = uint.MaxValue;
        foreach (var b in first)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in second)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            var crc = i;
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) == 1 ? 0xEDB88320U ^ (crc >> 1) : crc >> 1;
            table[i] = crc;
        }
        return table;
    }
}
