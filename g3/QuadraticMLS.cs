/*
 * Fits an implicit quadric F(x) = xᵀHx + b·x + c to weighted neighbor samples around a query point
 * and uses it to pull points onto the sampled surface. Fit weights samples with a compact kernel
 * scaled from their mean distance and finds a local normal from the weighted scatter. It then
 * accumulates positional and tangential-gradient constraints into a packed 10×10 normal matrix,
 * whose smallest eigenvector, found by shifted inverse iteration with Cholesky solves, is the
 * coefficient vector. Near-flat neighborhoods fall back to a plane. Project repeats
 * fit-then-Newton-step at the moving point, and QuadraticMLSProjectionTarget exposes that as an
 * IProjectionTarget.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace g3
{
    /// <summary>
    /// Options read by QuadraticMLSFitter.Fit and Project; neither method writes them, so one
    /// instance can be shared between calls.
    /// </summary>
    public class QuadraticMLSFitSettings
    {
        public int K = 40;                    // neighbor count for local fit
        public double AlphaPos = 0.25;        // penalty weight for positional consistency (0..1-ish)
        public double Regularization = 1e-6;  // Tikhonov regularization coefficient (Frobenius)
        public double ScaleFactor = 2.5;      // local scale: h = ScaleFactor * mean(||p_i - q||)
        public double ProjectionEps = 1e-5;   // newton stop threshold
        /// <summary>
        /// Each iteration runs a full Fit on a fresh neighborhood, so this also caps the number of
        /// fits per projection.
        /// </summary>
        public int MaxNewton = 5;             // max iterations in robust projection
        public double MinEffectiveWeight = 1e-6; // minimum total kernel weight for a fit
        public double DegeneracyEigenRatio = 1e-3; // if lmin/lmax < this, fallback to plane
        public bool EnablePlanarFallback = true;
    }

    public static class QuadraticMLSFitter
    {
        /// <summary>
        /// Coefficient order is xx, yy, zz, xy, xz, yz, x, y, z, constant; the cross terms carry a
        /// factor 2 in every feature row and in Evaluate, so theta[3..5] are the off-diagonal
        /// entries of H.
        /// </summary>
        const int ParamCount = 10;
        const int PackedCount = 55; // 10*(10+1)/2

        /// <summary>
        /// Maps (i, j) with j ≤ i to the row-major lower-triangle slot i(i+1)/2 + j, e.g. (3,1) → 7
        /// and (9,9) → 54; entries with j &gt; i stay 0, so lookups must pass the larger index
        /// first.
        /// </summary>
        static readonly int[,] PackLUT = BuildPackLUT();
        /// <summary>
        /// The SIMD path is taken only when a vector holds more than one double; otherwise
        /// AccumulateRowScalar performs the same additions.
        /// </summary>
        static readonly bool UseSIMD = Vector.IsHardwareAccelerated && Vector<double>.Count > 1;

        // thread-local scratch to avoid allocations
        [ThreadStatic] static double[] tlRow;
        [ThreadStatic] static double[] tlPacked;
        [ThreadStatic] static double[] tlTheta;
        [ThreadStatic] static double[,] tlFull;
        [ThreadStatic] static double[] tlScaled;
        [ThreadStatic] static Vector<double>[] tlRowVec;

        /// <summary>
        /// ThreadStatic fields can't rely on initializers, which would run on one thread only, so
        /// each getter allocates its array on first use per thread and reuses it afterwards.
        /// </summary>
        static double[] GetRow() => tlRow ?? (tlRow = new double[ParamCount]);
        static double[] GetPacked() => tlPacked ?? (tlPacked = new double[PackedCount]);
        static double[] GetTheta() => tlTheta ?? (tlTheta = new double[ParamCount]);
        static double[,] GetFull() => tlFull ?? (tlFull = new double[ParamCount, ParamCount]);
        static double[] GetScaled() => tlScaled ?? (tlScaled = new double[ParamCount]);

        /// <summary>
        /// Theta is the calling thread's scratch array, so the next Fit on the same thread
        /// overwrites it; copy it to keep a fit.
        /// </summary>
        public struct FitResult
        {
            public QuadraticMLSFitStatus Status;
            public double[] Theta; // length 10
        }

        // PUBLIC API
        public static FitResult Fit(in Vector3d query, IList<QuadraticMLSSample> samples, QuadraticMLSFitSettings settings)
        {
            FitResult result = new FitResult { Status = QuadraticMLSFitStatus.Failed, Theta = GetTheta() };

            var packed = GetPacked();
            var row = GetRow();
            // The packed accumulator is reused across calls, so it must be cleared before any row
            // is added.
            ClearPacked(packed);

            int n = samples.Count;
            if (n < 6)
            {
                result.Status = QuadraticMLSFitStatus.InsufficientSamples;
                ZeroParams(result.Theta);
                return result;
            }

            // Compute distances + initial local scale
            double[] dists = new double[n];
            double meanD = 0;
            for (int i = 0; i < n; ++i)
            {
                var s = samples[i];
                double d = s.Position.Distance(query);
                dists[i] = d;
                meanD += d;
            }
            meanD /= n;
            // Kernel support radius: with mean distance 0.4 and ScaleFactor 2.5, h = 1.0, so
            // samples 1.0 or more away get weight 0. The 1e-9 floor keeps dists/h finite when
            // every sample coincides with the query.
            double h = Math.Max(meanD * settings.ScaleFactor, 1e-9); // avoid 0

            // local weighted mean (used for scatter)
            Vector3d meanLocal = Vector3d.Zero;
            double meanW = 0;
            for (int i = 0; i < n; ++i)
            {
                var s = samples[i];
                // Weights are recomputed identically in each of the three passes rather than
                // stored, and samples with zero or negative weight are skipped in all of them.
                double w = Kernel(dists[i] / h) * s.WeightMultiplier;
                if (w <= 0) continue;
                meanLocal += w * s.Position;
                meanW += w;
            }
            if (meanW < settings.MinEffectiveWeight)
            {
                result.Status = QuadraticMLSFitStatus.InsufficientSamples;
                ZeroParams(result.Theta);
                return result;
            }
            meanLocal /= meanW;

            // Weighted scatter
            double a00 = 0, a01 = 0, a02 = 0, a11 = 0, a12 = 0, a22 = 0;
            for (int i = 0; i < n; ++i)
            {
                var s = samples[i];
                double w = Kernel(dists[i] / h) * s.WeightMultiplier;
                if (w <= 0) continue;
                Vector3d d = s.Position - meanLocal;
                a00 += w * d.x * d.x;
                a01 += w * d.x * d.y;
                a02 += w * d.x * d.z;
                a11 += w * d.y * d.y;
                a12 += w * d.y * d.z;
                a22 += w * d.z * d.z;
            }

            // The a00..a22 values map onto the a11..a33 parameters in the same order.
            Symmetric3x3SmallestEigen(a00, a01, a02, a11, a12, a22, out Vector3d n0, out double lmin, out double lmax);

            // t1 and t2 span the tangent plane and become the directions along which the fitted
            // gradient is asked to vanish.
            OrthonormalBasis(n0, out Vector3d t1, out Vector3d t2);

            // degenerate check => planar fallback
            if (settings.EnablePlanarFallback &&
                (lmax <= 0 || (lmin / Math.Max(lmax, 1e-30)) < settings.DegeneracyEigenRatio))
            {
                PlaneToTheta(meanLocal, n0, result.Theta);
                result.Status = QuadraticMLSFitStatus.FallbackPlane;
                return result;
            }

            // Build local constraint: α Σ w_i F(p_i)^2 + Σ w_i [∇F·t1]^2 + Σ w_i [∇F·t2]^2 + μ||H||_F^2

            for (int i = 0; i < n; ++i)
            {
                // Each sample adds three weighted outer products row·rowᵀ, so the normal matrix A
                // satisfies θᵀAθ = Σ AlphaPos·w·F(p)² + w·(∇F·t1)² + w·(∇F·t2)²; a small value
                // means the quadric passes through the samples with its gradient along the local
                // normal.
                var s = samples[i];
                double w = Kernel(dists[i] / h) * s.WeightMultiplier;
                if (w <= 0) continue;
                var p = s.Position;

                // positional residual
                BuildFRow(p, row);
                AccumulateRowFast(row, w * settings.AlphaPos, packed); // positional weighting can boost/de-emphasize

                // tangential residual 1
                BuildDirectionalGradRow(p, t1, row);
                // The same row buffer is overwritten by each Build call, so each row must be
                // accumulated before the next one is built.
                AccumulateRowFast(row, w, packed);

                // tangential residual 2
                BuildDirectionalGradRow(p, t2, row);
                AccumulateRowFast(row, w, packed);
            }

            // Add regularization on Hessian components (indices 0..5 for H)
            if (settings.Regularization > 0)
            {
                // Only the quadratic terms get the full mu, the linear terms a tenth and the
                // constant none; with the default 1e-6 that adds 1e-6 to diagonal slots 0..5 and
                // 1e-7 to slots 6..8.
                double mu = settings.Regularization;
                double muSmall = mu * 0.1;
                for (int k = 0; k < 6; ++k)
                    packed[PackLUT[k, k]] += mu;
                for (int k = 6; k < 9; ++k)
                    packed[PackLUT[k, k]] += muSmall;
            }

            // Solve the smallest eigenvector of the normal matrix using inverse iteration
            var full = GetFull();
            // The Cholesky solver reads a full square matrix, so the packed lower triangle is
            // mirrored into both halves.
            UnpackSymmetric(packed, full);

            // The minimizer of θᵀAθ over unit θ is A's eigenvector for its smallest eigenvalue; a
            // failed factorization reports Failed with zero coefficients.
            if (!SmallestEigenVector(full, result.Theta))
            {
                result.Status = QuadraticMLSFitStatus.Failed;
                ZeroParams(result.Theta);
                return result;
            }

            // Normalizing fixes the scale of an OkQuadratic θ, so |F| and ProjectionEps are
            // measured against a unit-length coefficient vector.
            Normalize(result.Theta);
            result.Status = QuadraticMLSFitStatus.OkQuadratic;
            return result;
        }

        // Evaluate F(x) and gradient
        public static void Evaluate(double[] theta, in Vector3d x, out double F, out Vector3d grad)
        {
            // Evaluates F = xᵀHx + b·x + c and its gradient 2Hx + b; e.g. theta =
            // (1,1,1,0,0,0,0,0,0,-1) is the unit sphere, and at x = (1,0,0) it gives F = 0 and
            // grad = (2,0,0).
            double tx = x.x, ty = x.y, tz = x.z;
            F =
                theta[0] * tx * tx + theta[1] * ty * ty + theta[2] * tz * tz +
                theta[3] * 2.0 * tx * ty + theta[4] * 2.0 * tx * tz + theta[5] * 2.0 * ty * tz +
                theta[6] * tx + theta[7] * ty + theta[8] * tz + theta[9];

            double gx =
                2.0 * theta[0] * tx + 2.0 * theta[3] * ty + 2.0 * theta[4] * tz + theta[6];
            double gy =
                2.0 * theta[1] * ty + 2.0 * theta[3] * tx + 2.0 * theta[5] * tz + theta[7];
            double gz =
                2.0 * theta[2] * tz + 2.0 * theta[4] * tx + 2.0 * theta[5] * ty + theta[8];
            grad = new Vector3d(gx, gy, gz);
        }

        // Single point projection using quadratic MLS
        // neighborhoodProvider should return local samples for the moving point
        public static Vector3d Project(
            Vector3d start,
            Func<Vector3d, IList<QuadraticMLSSample>> neighborhoodProvider,
            QuadraticMLSFitSettings settings)
        {
            // x starts at start and is returned unchanged if the first fit fails.
            Vector3d x = start;
            for (int iter = 0; iter < settings.MaxNewton; ++iter)
            {
                // The neighborhood and fit are redone at every iterate, so the local surface
                // estimate follows the moving point.
                var samples = neighborhoodProvider(x);
                var fit = Fit(x, samples, settings);

                // FallbackPlane results carry on: a plane θ has the unit normal as gradient, so
                // one step moves x onto that plane.
                if (fit.Status == QuadraticMLSFitStatus.Failed ||
                    fit.Status == QuadraticMLSFitStatus.InsufficientSamples)
                {
                    break;
                }

                Evaluate(fit.Theta, x, out double F, out Vector3d g);
                // The step x -= F/|g|²·g is the first-order move to F = 0 along the gradient; for
                // the unit sphere at x = (2,0,0), F = 3 and g = (4,0,0), so x moves to (1.25,0,0).
                double gn2 = g.LengthSquared;
                // A near-zero gradient would make the step blow up, and |F| below ProjectionEps
                // counts as being on the surface.
                if (gn2 < 1e-20 || Math.Abs(F) < settings.ProjectionEps)
                    break;

                // Newton step
                x -= (F / gn2) * g;
            }
            return x;
        }

        /// <summary>
        /// Encodes a plane as a linear implicit function: the linear terms are the unit normal and
        /// the constant -n·point makes F(point) = 0, so F(x) is the signed distance to the plane. A
        /// near-zero normal is replaced by +Z.
        /// </summary>
        static void PlaneToTheta(in Vector3d point, in Vector3d normal, double[] theta)
        {
            for (int i = 0; i < ParamCount; ++i) theta[i] = 0.0;
            // F(x) ~ n·(x - point) -> encode as linear terms with quadratic coefficients zero
            Vector3d nn = normal;
            double len = nn.Length;
            if (len < 1e-20) { nn = new Vector3d(0, 0, 1); }
            else nn /= len;
            theta[6] = nn.x;
            theta[7] = nn.y;
            theta[8] = nn.z;
            theta[9] = -(nn.Dot(point));
        }

        // ----------------------------
        // Helpers: feature rows
        // ----------------------------
        static void BuildFRow(in Vector3d p, double[] row)
        {
            // Monomial row such that θ·row = F(p), in the same term order as Evaluate.
            double x = p.x, y = p.y, z = p.z;
            row[0] = x * x;    // xx
            row[1] = y * y;    // yy
            row[2] = z * z;    // zz
            row[3] = 2.0 * x * y;     // xy
            row[4] = 2.0 * x * z;     // xz
            row[5] = 2.0 * y * z;     // yz
            row[6] = x;     // x
            row[7] = y;     // y
            row[8] = z;     // z
            row[9] = 1.0;
        }

        static void BuildDirectionalGradRow(in Vector3d p, in Vector3d t, double[] row)
        {
            // Row such that θ·row = ∇F(p)·t: each entry is the derivative of the matching monomial
            // along t, e.g. d(x²)/dt = 2x·tx and d(2xy)/dt = 2y·tx + 2x·ty, and the constant
            // contributes 0.
            double x = p.x, y = p.y, z = p.z;
            double tx = t.x, ty = t.y, tz = t.z;

            row[0] = 2.0 * x * tx;                       // xx
            row[1] = 2.0 * y * ty;                       // yy
            row[2] = 2.0 * z * tz;                       // zz
            row[3] = 2.0 * y * tx + 2.0 * x * ty;        // xy
            row[4] = 2.0 * z * tx + 2.0 * x * tz;        // xz
            row[5] = 2.0 * z * ty + 2.0 * y * tz;        // yz
            row[6] = tx;                                  // x
            row[7] = ty;                                  // y
            row[8] = tz;                                  // z
            row[9] = 0.0;
        }

        // ----------------------------
        // Helpers: packed/unpacked & matrix ops
        // ----------------------------
        static int[,] BuildPackLUT()
        {
            int[,] lut = new int[ParamCount, ParamCount];
            int k = 0;
            for (int i = 0; i < ParamCount; ++i)
            {
                for (int j = 0; j <= i; ++j)
                {
                    lut[i, j] = k++;
                }
            }
            return lut;
        }

        static void ClearPacked(double[] packed)
        {
            for (int i = 0; i < PackedCount; ++i) packed[i] = 0.0;
        }

        /// <summary>
        /// Adds w·row[i]·row[j] to each of the 55 lower-triangle slots.
        /// </summary>
        static void AccumulateRowScalar(double[] row, double w, double[] packed)
        {
            for (int i = 0; i < ParamCount; ++i)
            {
                double ri = row[i] * w;
                for (int j = 0; j <= i; ++j)
                {
                    packed[PackLUT[i, j]] += ri * row[j];
                }
            }
        }

        static void AccumulateRowSIMD(double[] row, double w, double[] packed)
        {
            // SIMD-accelerated lower-triangle contraction using System.Numerics.Vector.
            int vLen = Vector<double>.Count;
            // scaled holds w·row as the per-row factor, while the vectors are loaded from the
            // unscaled row, so each product is still w·row[i]·row[j] as in the scalar path.
            double[] scaled = GetScaled();
            for (int i = 0; i < ParamCount; i++) scaled[i] = row[i] * w;

            // Only whole vectors fit inside the 10 coefficients; e.g. with 4 lanes vecCount is 2,
            // covering j = 0..7, and j = 8..9 go through the scalar tail.
            int vecCount = ParamCount / vLen;
            var rowVec = tlRowVec;
            // The per-thread array is replaced only when it is too short, so for a given lane
            // count it is allocated once.
            if (rowVec == null || rowVec.Length < vecCount)
            {
                rowVec = new Vector<double>[vecCount];
                tlRowVec = rowVec;
            }
            for (int v = 0; v < vecCount; v++)
            {
                rowVec[v] = new Vector<double>(row, v * vLen);
            }

            for (int i = 0; i < ParamCount; i++)
            {
                double ri = scaled[i];
                // vecUpper counts whole vectors ending at or below i: with 4 lanes, i = 5 gives
                // min(5,7) = 5 and vecUpper = 1 (j 0..3) plus scalar j 4..5; i = 9 gives 7 and
                // vecUpper = 2 (j 0..7) plus scalar j 8..9; i = 2 gives vecUpper = 0 and all
                // scalar.
                int maxVecForRow = Math.Min(i, vecCount * vLen - 1);
                int vecUpper = (maxVecForRow + 1) / vLen;

                for (int v = 0; v < vecUpper; v++)
                {
                    int baseJ = v * vLen;
                    Vector<double> contrib = rowVec[v] * ri;

                    for (int lane = 0; lane < vLen; lane++)
                    {
                        int j = baseJ + lane;
                        if (j > i) break;
                        packed[PackLUT[i, j]] += contrib[lane];
                    }
                }

                int scalarStart = vecUpper * vLen;
                if (scalarStart <= i)
                {
                    for (int j = scalarStart; j <= i && j < ParamCount; j++)
                    {
                        packed[PackLUT[i, j]] += ri * row[j];
                    }
                }
            }
        }

        /// <summary>
        /// Either path adds w·row[i]·row[j] once to each lower-triangle slot.
        /// </summary>
        static void AccumulateRowFast(double[] row, double w, double[] packed)
        {
            if (UseSIMD) AccumulateRowSIMD(row, w, packed);
            else AccumulateRowScalar(row, w, packed);
        }

        static void Normalize(double[] v)
        {
            double sum = 0;
            for (int i = 0; i < v.Length; ++i) sum += v[i] * v[i];
            // Vectors with squared length below 1e-30 are left unchanged instead of being divided
            // by a near-zero length.
            if (sum < 1e-30) return;
            double inv = 1.0 / Math.Sqrt(sum);
            for (int i = 0; i < v.Length; ++i) v[i] *= inv;
        }

        static void UnpackSymmetric(double[] packed, double[,] full)
        {
            for (int i = 0; i < ParamCount; ++i)
            {
                for (int j = 0; j < ParamCount; ++j)
                {
                    full[i, j] = 0.0;
                }
            }

            for (int i = 0; i < ParamCount; ++i)
            {
                for (int j = 0; j <= i; ++j)
                {
                    double v = packed[PackLUT[i, j]];
                    full[i, j] = v;
                    full[j, i] = v;
                }
            }
        }

        /// <summary>
        /// Inverse iteration: repeatedly solving (A + shift·I)·tmp = v amplifies the component
        /// along the smallest eigenvalue, since each solve divides it by the smallest (λ + shift).
        /// The fixed seed makes the start vector, and so the result, repeatable for the same A. It
        /// stops when the L1 change between normalized iterates drops below 1e-8 or after 60
        /// solves, and returns false only when a Cholesky pivot is not positive.
        /// </summary>
        static bool SmallestEigenVector(double[,] A, double[] outVec)
        {
            int n = outVec.Length;
            var rnd = new Random(1);
            for (int i = 0; i < n; ++i)
            {
                outVec[i] = (rnd.NextDouble() - 0.5);
            }
            Normalize(outVec);

            var tmp = new double[n];
            // The shift lifts a zero eigenvalue off zero so the factorization can have positive
            // pivots.
            double shift = 1e-10;

            for (int it = 0; it < 60; ++it)
            {
                if (!CholeskySolveShifted(A, shift, outVec, tmp))
                    return false;

                Normalize(tmp);
                double diff = 0.0;
                for (int i = 0; i < n; ++i)
                    diff += Math.Abs(tmp[i] - outVec[i]);

                Array.Copy(tmp, outVec, n);
                if (diff < 1e-8) break;
            }

            return true;
        }

        /// <summary>
        /// Solves (A + shift·I)x = b by factoring into L·Lᵀ, with L written into M's lower triangle
        /// in place, then forward substitution for L·y = b and back substitution for Lᵀ·x = y,
        /// reading Lᵀ as M[k,i]. A is only read; on a non-positive pivot it returns false before x
        /// is written.
        /// </summary>
        static bool CholeskySolveShifted(double[,] A, double shift, double[] b, double[] x)
        {
            int n = b.Length;
            var M = new double[n, n];
            for (int i = 0; i < n; ++i)
            {
                for (int j = 0; j < n; ++j)
                {
                    M[i, j] = A[i, j] + (i == j ? shift : 0.0);
                }
            }

            var diag = new double[n];
            for (int i = 0; i < n; ++i)
            {
                for (int j = 0; j <= i; ++j)
                {
                    double sum = M[i, j];
                    for (int k = 0; k < j; ++k)
                        sum -= M[i, k] * M[j, k];

                    if (i == j)
                    {
                        if (sum <= 0.0) return false;
                        double d = Math.Sqrt(sum);
                        M[i, j] = d;
                        diag[i] = d;
                    }
                    else
                    {
                        M[i, j] = sum / diag[j];
                    }
                }
            }

            var y = new double[n];
            for (int i = 0; i < n; ++i)
            {
                double sum = b[i];
                for (int k = 0; k < i; ++k)
                    sum -= M[i, k] * y[k];
                y[i] = sum / M[i, i];
            }

            for (int i = n - 1; i >= 0; --i)
            {
                double sum = y[i];
                for (int k = i + 1; k < n; ++k)
                    sum -= M[k, i] * x[k];
                x[i] = sum / M[i, i];
            }

            return true;
        }

        static void ZeroParams(double[] theta)
        {
            for (int i = 0; i < ParamCount; ++i) theta[i] = 0.0;
        }

        /// <summary>
        /// Compact (1 - r²)³ falloff: 1 at r = 0, 0.421875 at r = 0.5, and 0 from r = 1 on, so only
        /// samples closer than h contribute.
        /// </summary>
        static double Kernel(double r)
        {
            if (r >= 1.0) return 0.0;
            double a = 1.0 - r * r;
            return a * a * a;
        }

        // ----------------------------
        // Local frame helpers
        // ----------------------------
        static void OrthonormalBasis(in Vector3d n, out Vector3d t1, out Vector3d t2)
        {
            // Near-zero normals fall back to +Z, as in PlaneToTheta.
            Vector3d nn = n;
            double len = nn.Length;
            if (len < 1e-20) { nn = new Vector3d(0, 0, 1); }
            else nn /= len;

            // t1 zeroes one component of the unit normal and swaps the other two with a sign
            // change, which makes it perpendicular; t2 = n × t1 is then unit length too. E.g. n =
            // (0,0,1): |x| is not above |z|, so t1 = (0,-1,0) and t2 = (1,0,0).
            if (Math.Abs(nn.x) > Math.Abs(nn.z))
                t1 = new Vector3d(-nn.y, nn.x, 0);
            else
                t1 = new Vector3d(0, -nn.z, nn.y);

            double t1len = t1.Length;
            if (t1len < 1e-20)
                t1 = new Vector3d(1, 0, 0);
            else
                t1 /= t1len;

            t2 = nn.Cross(t1);
        }

        /// <summary>
        /// Estimates extreme eigenpairs of the symmetric 3×3 matrix: 12 power-iteration steps give
        /// the dominant direction and lmax via the Rayleigh quotient, and 18 inverse-iteration
        /// steps on the matrix with 1e-9 added to the diagonal give vSmall and lmin. The fixed
        /// start vectors make results repeatable, and an iterate shorter than 1e-30 ends its loop
        /// early.
        /// </summary>
        static void Symmetric3x3SmallestEigen(
            double a11, double a12, double a13, double a22, double a23, double a33,
            out Vector3d vSmall, out double lmin, out double lmax)
        {
            Vector3d v = new Vector3d(1.0, 0.3, -0.2);
            for (int iter = 0; iter < 12; ++iter)
            {
                v = Mul(a11, a12, a13, a22, a23, a33, v);
                double n = v.Length;
                if (n < 1e-30) break;
                v /= n;
            }
            lmax = Rayleigh(a11, a12, a13, a22, a23, a33, v);

            Vector3d u = new Vector3d(0.2, 1.0, 0.4);
            for (int iter = 0; iter < 18; ++iter)
            {
                InverseSolve(a11 + 1e-9, a12, a13, a22 + 1e-9, a23, a33 + 1e-9, u, out Vector3d sol);
                double n = sol.Length;
                if (n < 1e-30) break;
                u = sol / n;
            }
            lmin = Rayleigh(a11, a12, a13, a22, a23, a33, u);

            vSmall = u;
        }

        /// <summary>
        /// Multiplies x by the symmetric matrix given as its six upper-triangle entries.
        /// </summary>
        static Vector3d Mul(double a11, double a12, double a13, double a22, double a23, double a33, Vector3d x)
        {
            return new Vector3d(
                a11 * x.x + a12 * x.y + a13 * x.z,
                a12 * x.x + a22 * x.y + a23 * x.z,
                a13 * x.x + a23 * x.y + a33 * x.z);
        }

        /// <summary>
        /// vᵀAv / vᵀv, the eigenvalue estimate for v; 0 for a near-zero v.
        /// </summary>
        static double Rayleigh(double a11, double a12, double a13, double a22, double a23, double a33, Vector3d v)
        {
            var Av = Mul(a11, a12, a13, a22, a23, a33, v);
            double num = v.Dot(ref Av);
            double den = v.LengthSquared;
            return (den < 1e-30) ? 0.0 : (num / den);
        }

        /// <summary>
        /// Solves A·x = b with the adjugate: A11..A33 are the cofactors, which are symmetric
        /// because A is, and det expands along the first row, so x = adj(A)·b / det. A
        /// near-singular matrix returns b itself, which leaves the iteration's direction unchanged.
        /// </summary>
        static void InverseSolve(double a11, double a12, double a13, double a22, double a23, double a33, Vector3d b, out Vector3d x)
        {
            double A11 = a22 * a33 - a23 * a23;
            double A12 = a13 * a23 - a12 * a33;
            double A13 = a12 * a23 - a13 * a22;
            double A22 = a11 * a33 - a13 * a13;
            double A23 = a12 * a13 - a11 * a23;
            double A33 = a11 * a22 - a12 * a12;

            double det = a11 * A11 + a12 * A12 + a13 * A13;
            if (Math.Abs(det) < 1e-30)
            {
                x = b;
                return;
            }

            double inv = 1.0 / det;
            x = new Vector3d(
                inv * (A11 * b.x + A12 * b.y + A13 * b.z),
                inv * (A12 * b.x + A22 * b.y + A23 * b.z),
                inv * (A13 * b.x + A23 * b.y + A33 * b.z));
        }
    }

    /// <summary>
    /// Adapts QuadraticMLSFitter.Project to IProjectionTarget, keeping the neighborhood function
    /// and settings fixed for every call.
    /// </summary>
    public class QuadraticMLSProjectionTarget : IProjectionTarget
    {
        readonly QuadraticMLSFitSettings _settings;
        readonly Func<Vector3d, IList<QuadraticMLSSample>> _neighborhoodF;

        public QuadraticMLSProjectionTarget(
            Func<Vector3d, IList<QuadraticMLSSample>> neighborhoodProvider,
            QuadraticMLSFitSettings settings = null)
        {
            // A null provider is rejected here, since Project calls it on every iteration.
            if (neighborhoodProvider == null)
                throw new ArgumentNullException(nameof(neighborhoodProvider));
            _neighborhoodF = neighborhoodProvider;
            // Without settings, the QuadraticMLSFitSettings defaults apply.
            _settings = settings ?? new QuadraticMLSFitSettings();
        }

        public Vector3d Project(Vector3d pos, int vid = -1)
        {
            return QuadraticMLSFitter.Project(pos, _neighborhoodF, _settings);
        }
    }
}
