/*
 * Collects weighted neighbour samples for a quadratic MLS fit from points stored as scan lines.
 * Gather picks the line whose middle sample lies nearest the query. It then visits lines within
 * the span on either side, takes a window of samples around each line's nearest point, keeps those
 * inside a radius, and weights them by reliability and hole-boundary attenuation. Every call
 * clears and refills one shared list, so a returned result is overwritten by the next Gather.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
public class ScanlineNeighborhoodQuery
{
    private readonly List<PointSample[]> _lines;
    private readonly int _maxLineSpan;
    private readonly int _maxSamplesPerSide;
    private readonly double _holeBoundaryAttenuation;
    private readonly bool _bridgeHoles;
    private readonly double _baseRadiusScale;

    /// <summary>
    /// Gather returns this buffer itself, not a copy.
    /// </summary>
    private readonly List<QuadraticMLSSample> _out = new List<QuadraticMLSSample>(128);

    public ScanlineNeighborhoodQuery(
        List<PointSample[]> lines,
        int maxLineSpan = 3,
        int maxSamplesPerSide = 12,
        double holeBoundaryAttenuation = 0.25,
        bool bridgeHoles = false,
        double baseRadiusScale = 1.75)
    {
        _lines = lines;
        // A span of 0 visits only the closest line, and at least one sample per side is always
        // scanned.
        _maxLineSpan = Math.Max(0, maxLineSpan);
        _maxSamplesPerSide = Math.Max(1, maxSamplesPerSide);
        _holeBoundaryAttenuation = holeBoundaryAttenuation;
        _bridgeHoles = bridgeHoles;
        _baseRadiusScale = baseRadiusScale;
    }

    public IList<QuadraticMLSSample> Gather(Vector3d query, int desiredK, double radiusEstimate)
    {
        _out.Clear();

        // Each line is judged by its middle sample alone, so a long curved line can lose to a
        // shorter one whose samples sit farther away.
        int lineIndex = FindClosestLine(query);
        if (lineIndex < 0)
            return _out;

        // With no positive estimate, the radius is the mean spacing times (maxSamplesPerSide + 1),
        // then scaled: a spacing of 0.5 with 12 per side gives 6.5, and 6.5 × 1.75 = 11.375.
        double radius = (radiusEstimate > 0 ? radiusEstimate : EstimateLocalRadius(lineIndex)) * _baseRadiusScale;
        double radius2 = radius * radius;

        int la = -_maxLineSpan;
        int lb = _maxLineSpan;

        for (int dl = la; dl <= lb; dl++)
        {
            int li = lineIndex + dl;
            if (li < 0 || li >= _lines.Count)
                continue;

            PointSample[] line = _lines[li];
            if (line.Length == 0)
                continue;

            int center = NearestOnLine(line, query);
            // The window is clipped to the line's ends: on a 10-sample line with its nearest
            // sample at index 8 and 12 per side, it covers indices 0 to 9.
            int first = Math.Max(0, center - _maxSamplesPerSide);
            int last = Math.Min(line.Length - 1, center + _maxSamplesPerSide);

            for (int si = first; si <= last; si++)
            {
                PointSample s = line[si];
                if (s.Position.DistanceSquared(query) > radius2)
                    continue;

                double hole = 1.0;
                // A hole-boundary sample with reliability 0.8 gets weight 0.8 × 0.25 = 0.2 unless
                // holes are bridged.
                if (s.HoleBoundary && !_bridgeHoles)
                    hole *= _holeBoundaryAttenuation;

                double w = s.Reliability * hole;
                if (w <= 0)
                    continue;

                _out.Add(new QuadraticMLSSample
                {
                    Position = s.Position,
                    WeightMultiplier = w
                });
            }
        }

        // Lists are trimmed only past three times desiredK, and then cut to the nearest 2 ×
        // desiredK. With desiredK 10, 35 samples become the 20 nearest, while 30 stay unsorted.
        if (_out.Count > desiredK * 3)
        {
            _out.Sort((a, b) =>
            {
                double da = a.Position.DistanceSquared(query);
                double db = b.Position.DistanceSquared(query);
                return da.CompareTo(db);
            });

            if (_out.Count > desiredK * 2)
                _out.RemoveRange(desiredK * 2, _out.Count - desiredK * 2);
        }

        return _out;
    }

    /// <summary>
    /// Returns -1 when every line is empty, and Gather then returns an empty list.
    /// </summary>
    private int FindClosestLine(Vector3d q)
    {
        int best = -1;
        double best2 = double.MaxValue;

        for (int i = 0; i < _lines.Count; ++i)
        {
            PointSample[] line = _lines[i];
            if (line.Length == 0)
                continue;

            Vector3d p = line[line.Length / 2].Position;
            double d2 = p.DistanceSquared(q);
            if (d2 < best2)
            {
                best2 = d2;
                best = i;
            }
        }
        return best;
    }

    private int NearestOnLine(PointSample[] line, Vector3d q)
    {
        int best = 0;
        double best2 = double.MaxValue;

        for (int i = 0; i < line.Length; ++i)
        {
            double d2 = line[i].Position.DistanceSquared(q);
            if (d2 < best2)
            {
                best2 = d2;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Gaps of zero length are skipped so that duplicate points don't shrink the mean, and the
    /// fallback spacing is 1.0.
    /// </summary>
    private double EstimateLocalRadius(int lineIndex)
    {
        PointSample[] line = _lines[lineIndex];
        if (line.Length < 2)
            return 1.0;

        double sum = 0;
        int n = 0;

        for (int i = 1; i < line.Length; ++i)
        {
            double d = line[i].Position.Distance(line[i - 1].Position);
            if (d > 0)
            {
                sum += d;
                n++;
            }
        }

        return (n > 0 ? sum / n : 1.0) * (_maxSamplesPerSide + 1);
    }

    /// <summary>
    /// Gives a Gaussian falloff over the spacing ratio, which is 1 at nominal spacing: a ratio of
    /// 1.75 with sigma 0.75 gives exp(-0.5) ≈ 0.61.
    /// </summary>
    public static double ReliabilityFromSpacing(double localSpacing, double nominalSpacing, double sigma = 0.75)
    {
        if (nominalSpacing <= 0)
            return 1.0;

        double x = (localSpacing / nominalSpacing) - 1.0;
        return Math.Exp(-(x * x) / (2.0 * sigma * sigma));
    }

    public sealed class PointSample
    {
        public Vector3d Position;
        public int Line;
        public int Sample;
        public double Reliability;
        public bool HoleBoundary;
    }
}

}
