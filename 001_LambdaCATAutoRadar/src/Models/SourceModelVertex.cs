/*
 * A model vertex's position and normal, held as OpenTK vectors.
 */
using OpenTK.Mathematics;

namespace Lambda.CAT.AutoRadar.Models;

internal readonly record struct SourceModelVertex(Vector3 Position, Vector3 Normal);
