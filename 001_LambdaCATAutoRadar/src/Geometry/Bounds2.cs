/*
 * Computes a 2D axis-aligned box over the X and Y of every solid vertex after `ToGl` conversion.
 * It starts inverted at plus and minus infinity, so the first vertex included sets all four edges.
 * `Include` can be called repeatedly to widen the box, and `Pad` then grows it outward.
 */
using Lambda.CAT.AutoRadar.Vmf;

namespace Lambda.CAT.AutoRadar.Geometry;

internal sealed class Bounds2
{
	public float MinX { get; private set; } = float.PositiveInfinity;
	public float MinY { get; private set; } = float.PositiveInfinity;
	public float MaxX { get; private set; } = float.NegativeInfinity;
	public float MaxY { get; private set; } = float.NegativeInfinity;
	/// <summary>
	/// Clamped to at least 1. An empty box gives -infinity - +infinity = -infinity, and a flat one
	/// gives 0; both report 1.
	/// </summary>
	public float Width => MathF.Max(1, MaxX - MinX);
	public float Height => MathF.Max(1, MaxY - MinY);

	public static Bounds2 FromSolids(IEnumerable<Solid> solids)
	{
		Bounds2 bounds = new();
		bounds.Include(solids);
		return bounds;
	}

	public void Include(IEnumerable<Solid> solids)
	{
		foreach (Vec3 vertex in solids.SelectMany(s => s.Vertices).Select(v => v.ToGl()))
		{
			MinX = MathF.Min(MinX, vertex.X);
			MinY = MathF.Min(MinY, vertex.Y);
			MaxX = MathF.Max(MaxX, vertex.X);
			MaxY = MathF.Max(MaxY, vertex.Y);
		}
	}

	/// <summary>
	/// Moves every edge outward, so Width and Height each grow by 2 * amount. A negative amount
	/// shrinks the box.
	/// </summary>
	public void Pad(float amount)
	{
		MinX -= amount;
		MinY -= amount;
		MaxX += amount;
		MaxY += amount;
	}
}
