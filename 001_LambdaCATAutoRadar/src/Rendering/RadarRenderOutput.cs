namespace Lambda.CAT.AutoRadar.Rendering;

internal sealed record RadarRenderOutput(RadarImage Final, RadarImage Playspace, RadarImage Objectives);
