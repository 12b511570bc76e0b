using System.Numerics;
using System.Runtime.CompilerServices;

using g3.distance;

namespace g3.distance
{
internal class DistLine3Line3
{
}
}

namespace g3
{
public enum QuadraticMLSFitStatus
{
    OkQuadratic,
    FallbackPlane,
    InsufficientSamples,
    Failed
};

/// <summary>
/// ScanlineNeighborhoodQuery sets WeightMultiplier to reliability times hole attenuation, and it
/// never emits a weight of zero or below.
/// </summary>
public struct QuadraticMLSSample
{
    /// <summary>Position of a source sample that supports the local MLS patch.</summary>
    public Vector3d Position;

    /// <summary>
    /// Optional extra weight multiplier for this sample.
    /// Set to 1 for normal samples, less than 1 near invalid regions,
    /// 0 to exclude it, or greater than 1 to emphasize it.
    /// </summary>
    public double WeightMultiplier;
}
}
