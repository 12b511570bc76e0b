namespace g3
{
    /// <summary>
    /// A curve given by its vertices; callers hand in their own.
    /// </summary>
    public interface ISampledCurve3d
    {
        int VertexCount { get; }

        Vector3d GetVertex(int i);
    }
}
