namespace Lambda.CAT.AutoRadar.Rendering;

/// <summary>One radar image per layer, in the config's layer order, and the two masks.</summary>
internal sealed record RadarRenderOutput(IReadOnlyList<RadarImage> Layers, RadarImage Playspace, RadarImage Objectives)
{
	public RadarImage Final => Layers[0];
}
