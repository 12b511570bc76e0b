namespace g3
{
    public struct Segment3d
    {
        public Vector3d P0;
        readonly Vector3d p1;

        public Segment3d(Vector3d p0, Vector3d p1)
        {
            P0 = p0;
            this.p1 = p1;
        }

        /// <summary>
        /// t is the fraction of the way from P0 to the other end: 0 gives P0, 1 the other end.
        /// </summary>
        public Vector3d PointAt(double t)
        {
            return P0 + t * (p1 - P0);
        }
    }
}
