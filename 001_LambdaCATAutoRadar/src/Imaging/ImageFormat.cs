/*
 * Lists pixel formats with fixed numeric codes; RadarGenerator passes Dxt5 for vtf output.
 */
using System.Buffers.Binary;

namespace Lambda.CAT.AutoRadar.Imaging;

internal enum ImageFormat
{
    Rgba8888 = 0,
    Dxt1 = 13,
    Dxt5 = 15
}
