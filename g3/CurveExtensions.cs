/*
 * Measures arc length along a sampled curve up to a point given as a segment index plus a
 * parameter on that segment, summing whole segments and then the partial one.
 */
namespace g3 {

    /// <summary>
    /// extension methods for ISampledCurve3d
    /// </summary>
    public static class CurveExtensions {
        public static double GetLength(this ISampledCurve3d c, int iNearSeg, double fNearSegT) {
            double len = 0;
            for ( int ii = 1; ii <= iNearSeg; ++ii ) 
                len += (c.GetVertex(ii) - c.GetVertex(ii - 1)).Length;

            // The modulo wraps the segment after the last vertex back to vertex 0, e.g. iNearSeg =
            // 4 on a 5-vertex curve uses vertices 4 and 0.
            int next_seg = ((iNearSeg+1) % c.VertexCount);
            Segment3d last_seg = new Segment3d(c.GetVertex(iNearSeg), c.GetVertex(next_seg));
            len += last_seg.PointAt(fNearSegT).Distance(last_seg.P0);

            return len;
        }


    }
}
