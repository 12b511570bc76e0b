/*
 * Tests the quadratic MLS fitter, the scanline neighbourhood query, spacing-based reliability and
 * curve length on synthetic data. The data are scanlines over a sphere cap of radius 5 or over the
 * plane z = 5. The tests check each fit status, evaluate the ten-coefficient quadratic by hand,
 * and require projection to cut the distance to the sphere to under a tenth. They also check which
 * samples gathering keeps, drops or down-weights, and how GetLength adds whole segments and a
 * fraction of the next.
 */
using System;
using System.Collections.Generic;
using g3;
using Xunit;
using PointSample = g3.ScanlineNeighborhoodQuery.PointSample;

public class G3Tests
{
    const double R = 5.0;

    // Scanlines y = const over the cap z = sqrt(R^2 - x^2 - y^2) of a sphere at the origin, or of
    // the plane z = R when flat.
    static List<PointSample[]> Scanlines(int lineCount, int perLine, double step, bool flat = false)
    {
        var lines = new List<PointSample[]>();
        for (int l = 0; l < lineCount; ++l)
        {
            var line = new PointSample[perLine];
            // Integer division centres the grid: with 11 lines, l - 5 runs from -5 to 5, so the
            // middle line lies at y = 0.
            double y = (l - lineCount / 2) * step;
            for (int s = 0; s < perLine; ++s)
            {
                double x = (s - perLine / 2) * step;
                double z = flat ? R : Math.Sqrt(R * R - x * x - y * y);
                line[s] = new PointSample { Position = new Vector3d(x, y, z), Line = l, Sample = s, Reliability = 1 };
            }
            lines.Add(line);
        }
        return lines;
    }

    static List<QuadraticMLSSample> Samples(List<PointSample[]> lines)
    {
        var list = new List<QuadraticMLSSample>();
        foreach (var line in lines)
            foreach (var s in line)
                list.Add(new QuadraticMLSSample { Position = s.Position, WeightMultiplier = 1 });
        return list;
    }

    static double SphereError(Vector3d p) => Math.Abs(p.Length - R);

    [Fact]
    public void FitGivesEachStatus()
    {
        var settings = new QuadraticMLSFitSettings();
        var q = new Vector3d(0.1, 0.1, R);
        // An 11 by 11 grid with step 0.1 gives 121 samples within 0.5 of the axis.
        var sphere = Samples(Scanlines(11, 11, 0.1));

        var fit = QuadraticMLSFitter.Fit(q, sphere, settings);
        Assert.Equal(QuadraticMLSFitStatus.OkQuadratic, fit.Status);

        // On a flat grid the fitter falls back to a plane.
        fit = QuadraticMLSFitter.Fit(q, Samples(Scanlines(9, 9, 0.25, flat: true)), settings);
        Assert.Equal(QuadraticMLSFitStatus.FallbackPlane, fit.Status);
        QuadraticMLSFitter.Evaluate(fit.Theta, new Vector3d(3, -2, R + 0.5), out double planeF, out _);
        // A point 0.5 above z = R, far from q, evaluates to magnitude 0.5, so the plane value
        // equals the distance to the plane.
        Assert.Equal(0.5, Math.Abs(planeF), 9);

        // Five samples are too few for a fit.
        fit = QuadraticMLSFitter.Fit(q, sphere.GetRange(0, 5), settings);
        Assert.Equal(QuadraticMLSFitStatus.InsufficientSamples, fit.Status);

        // Zero weights count as no samples, and the fitter then leaves Theta all zeros.
        var unweighted = sphere.ConvertAll(s => new QuadraticMLSSample { Position = s.Position, WeightMultiplier = 0 });
        fit = QuadraticMLSFitter.Fit(q, unweighted, settings);
        Assert.Equal(QuadraticMLSFitStatus.InsufficientSamples, fit.Status);
        Assert.All(fit.Theta, t => Assert.Equal(0.0, t));
    }

    [Fact]
    public void EvaluateDoublesCrossTerms()
    {
        double[] theta = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        // Read from the expected values, theta holds the coefficients of x², y², z², xy, xz, yz,
        // x, y, z and the constant, in that order, with each cross term counted twice.
        QuadraticMLSFitter.Evaluate(theta, new Vector3d(1, 2, 3), out double F, out Vector3d g);
        // 1 + 8 + 27 + 2*(8 + 15 + 36) + 7 + 16 + 27 + 10
        Assert.Equal(214.0, F, 12);
        // The x component is 2·t0·x + 2·t3·y + 2·t4·z + t6 at (1,2,3).
        Assert.Equal(2 + 16 + 30 + 7, g.x, 12);
        Assert.Equal(8 + 8 + 36 + 8, g.y, 12);
        Assert.Equal(18 + 10 + 24 + 9, g.z, 12);
    }

    [Fact]
    public void ProjectMovesPointOntoSurface()
    {
        var sphere = Samples(Scanlines(11, 11, 0.1));
        var start = new Vector3d(0.2, -0.1, R + 0.4);

        // The neighbourhood function ignores its argument and always returns the whole sphere
        // grid.
        var p = QuadraticMLSFitter.Project(start, _ => sphere, new QuadraticMLSFitSettings());
        Assert.True(SphereError(p) < 0.1 * SphereError(start), $"error {SphereError(p)}");

        // With too few samples it stays where it started.
        p = QuadraticMLSFitter.Project(start, _ => sphere.GetRange(0, 3), new QuadraticMLSFitSettings());
        // A distance of exactly 0 means the point comes back unchanged, not just close.
        Assert.Equal(0.0, p.Distance(start));
    }

    [Fact]
    public void CreateProjectionTargetFromScanlinesProjectsOntoSphere()
    {
        // 441 samples spanning x and y from -1 to 1.
        var query = new ScanlineNeighborhoodQuery(Scanlines(21, 21, 0.1));
        var target = MLSIntegration.CreateProjectionTargetFromScanlines(query);

        var start = new Vector3d(0.3, 0.2, R + 0.6);
        var p = target.Project(start);
        Assert.True(SphereError(p) < 0.1 * SphereError(start), $"error {SphereError(p)}");
    }

    [Fact]
    public void GatherWeighsAndCutsSamples()
    {
        var lines = Scanlines(3, 5, 1.0, flat: true);
        lines[1][1].HoleBoundary = true;
        lines[1][1].Reliability = 0.8;
        lines[1][3].Reliability = 0;
        lines[0][2].Reliability = -1;
        var q = new Vector3d(0, 0, R);

        var got = new ScanlineNeighborhoodQuery(lines).Gather(q, 10, 10);
        // The samples with reliability 0 and -1 are dropped. 13 is below three times desiredK, so
        // nothing is trimmed.
        Assert.Equal(15 - 2, got.Count);
        // The hole-boundary sample stays but weighs 0.2, not its reliability of 0.8.
        Assert.Contains(got, s => s.Position.Distance(lines[1][1].Position) == 0 && Math.Abs(s.WeightMultiplier - 0.2) < 1e-12);
        Assert.DoesNotContain(got, s => s.Position.Distance(lines[1][3].Position) == 0);
        Assert.DoesNotContain(got, s => s.WeightMultiplier <= 0);

        got = new ScanlineNeighborhoodQuery(lines, bridgeHoles: true).Gather(q, 10, 10);
        // With bridgeHoles the same sample keeps its reliability of 0.8 as its weight.
        Assert.Contains(got, s => s.Position.Distance(lines[1][1].Position) == 0 && s.WeightMultiplier == 0.8);

        // Radius 1 (estimate 1 / 1.75 times the scale 1.75) keeps the query's own sample and
        // its four neighbours at distance 1, less the two without a positive reliability.
        got = new ScanlineNeighborhoodQuery(lines).Gather(q, 10, 1.0 / 1.75 + 1e-9);
        Assert.Equal(3, got.Count);
        Assert.All(got, s => Assert.True(s.Position.Distance(q) <= 1 + 1e-9));
    }

    [Fact]
    public void GatherTrimsOnlyAboveThreeTimesDesiredK()
    {
        var lines = Scanlines(5, 7, 1.0, flat: true);
        var q = new Vector3d(0.1, 0.1, R);
        var query = new ScanlineNeighborhoodQuery(lines);

        // 35 samples do not exceed 3 × 12 = 36, so all are kept.
        Assert.Equal(35, query.Gather(q, 12, 100).Count);

        var trimmed = query.Gather(q, 10, 100);
        // 35 exceeds 3 × 10, and the result is cut to 20, twice desiredK.
        Assert.Equal(20, trimmed.Count);
        double farthestKept = 0;
        foreach (var s in trimmed)
            farthestKept = Math.Max(farthestKept, s.Position.Distance(q));
        int closer = 0;
        foreach (var line in lines)
            foreach (var s in line)
                if (s.Position.Distance(q) < farthestKept) closer++;
        // Fewer than 20 samples lie strictly closer than the farthest kept one, so the trim keeps
        // nearest samples.
        Assert.True(closer < 20);
    }

    [Fact]
    public void ReliabilityFromSpacingPeaksAtNominal()
    {
        Assert.Equal(1.0, ScanlineNeighborhoodQuery.ReliabilityFromSpacing(2, 2));
        Assert.Equal(Math.Exp(-0.25 / 1.125), ScanlineNeighborhoodQuery.ReliabilityFromSpacing(1.5, 1), 12);
        // A nominal spacing of 0 gives 1 whatever the spacing.
        Assert.Equal(1.0, ScanlineNeighborhoodQuery.ReliabilityFromSpacing(3, 0));
    }

    sealed class Polyline : ISampledCurve3d
    {
        readonly Vector3d[] v;
        public Polyline(params Vector3d[] v) { this.v = v; }
        public int VertexCount => v.Length;
        public Vector3d GetVertex(int i) => v[i];
    }

    [Fact]
    public void GetLengthSumsSegmentsAndWrapsToFirstVertex()
    {
        var square = new Polyline(new Vector3d(0, 0, 0), new Vector3d(2, 0, 0), new Vector3d(2, 2, 0), new Vector3d(0, 2, 0));

        // The sides from vertex 0 to 2 give 2 + 2, plus a quarter of the side from vertex 2 to
        // vertex 3.
        Assert.Equal(2 + 2 + 0.5, square.GetLength(2, 0.25), 12);
        // The three sides up to vertex 3 give 6, plus three quarters of the closing side from
        // vertex 3 back to vertex 0.
        Assert.Equal(6 + 1.5, square.GetLength(3, 0.75), 12);
    }
}
