/*
 * Enumerates the anti-aliasing choices, with FXAA as the zero, default value.
 */
using Lambda.CAT.AutoRadar.Vmf;
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Configuration;

internal enum SamplingMode
{
    Fxaa = 0,
    None = 1,
    Msaa4x = 2,
    Msaa16x = 3
}
