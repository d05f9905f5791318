/*
 * Holds the version string that RadarGenerator stamps into the first comment line of each overview
 * txt file.
 */
using Lambda.CAT.AutoRadar.Application;
using Lambda.CAT.AutoRadar.Configuration;
using Lambda.CAT.AutoRadar.Imaging;
using Lambda.CAT.AutoRadar.Rendering;
using Lambda.CAT.AutoRadar.Source;
using Lambda.CAT.AutoRadar.Vmf;

namespace Lambda.CAT.AutoRadar;

internal static class ProgramVersion
{
    public const string Value = "1.1.0";
}
