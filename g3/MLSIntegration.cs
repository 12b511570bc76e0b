/*
 * Builds a quadratic MLS projection target whose neighborhoods come from a scanline query
 * gathering desiredK samples around each point, with settings defaulting to K = desiredK.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace g3
{
    public static class MLSIntegration
    {
        public static QuadraticMLSProjectionTarget CreateProjectionTargetFromScanlines(
            ScanlineNeighborhoodQuery scanQuery,
            QuadraticMLSFitSettings settings = null,
            int desiredK = 40,
            double radiusEstimate = -1)
        {
            return new QuadraticMLSProjectionTarget(q => scanQuery.Gather(q, desiredK, radiusEstimate), settings ?? new QuadraticMLSFitSettings { K = desiredK });
        }
    }
}
